/*
 * Wraps an accepted socket with a fresh random Guid. Dispose closes the socket with a 20-second
 * timeout and nulls it, so a second Dispose does nothing.
 */
using System;
using System.Net.Sockets;

namespace Melvator.AuthLite.Service.Connectors {
	public class ClientConnection : IDisposable {
		private Socket socket;
		private Guid connectionId;

		public ClientConnection(Socket socket) {
			this.connectionId = Guid.NewGuid();
			this.socket = socket;
		}

		public Socket Socket {
			get { return this.socket; }
		}

		public Guid Id {
			get { return connectionId; }
		}

		public void Dispose() {
			if(socket != null) {
				socket.Close(20);
				socket = null;
			}
		}
	}
}
