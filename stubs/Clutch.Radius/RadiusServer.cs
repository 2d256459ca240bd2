// Stands in for the Clutch RADIUS library: a RADIUS server on UDP that hands each well-formed packet to its subclass.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Clutch.Radius
{
	/// <summary>
	/// Listens on <see cref="Port"/> (all addresses) between <see cref="OnStart"/> and <see cref="OnStop"/>.
	/// Malformed datagrams and those <see cref="IsValidForConnection"/> refuses are dropped; the rest are
	/// processed on the thread pool, at most bufferCount at a time.
	/// </summary>
	public abstract class RadiusServer
	{
		private readonly string serviceName;
		private readonly Semaphore buffers;
		private UdpClient socket;
		private Thread listener;

		protected RadiusServer(int port, int bufferCount, string serviceName)
		{
			Port = port;
			this.serviceName = serviceName;
			buffers = new Semaphore(bufferCount, bufferCount);
		}

		public int Port { get; set; }

		protected virtual void OnStart(string[] args)
		{
			socket = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
			listener = new Thread(Listen) { IsBackground = true, Name = serviceName };
			listener.Start(socket);
		}

		protected virtual void OnStop()
		{
			if (socket == null)
				return;
			socket.Close();
			listener.Join();
			socket = null;
		}

		protected abstract byte[] GetSharedSecret(RadiusPacketBuffer endpoint);

		protected abstract bool IsValidForConnection(RadiusPacketBuffer packet);

		protected abstract void ProcessRadiusPacketBuffer(RadiusPacketBuffer buffer);

		/// <summary>Sends Data (DataLength bytes, as serialized) to the packet's RemoteEndPoint.</summary>
		public void AsyncBeginSend(RadiusPacketBuffer buffer)
		{
			UdpClient udp = socket;
			udp.BeginSend(buffer.Data, buffer.DataLength, buffer.RemoteEndPoint, delegate(IAsyncResult ar)
			{
				try { udp.EndSend(ar); }
				catch (Exception) { }
			}, null);
		}

		private void Listen(object state)
		{
			var udp = (UdpClient)state;
			while (true)
			{
				var buffer = new RadiusPacketBuffer();
				var from = new IPEndPoint(IPAddress.Any, 0);
				byte[] datagram;
				try
				{
					datagram = udp.Receive(ref from);
				}
				catch (Exception)
				{
					if (udp.Client == null) return;
					continue;
				}
				if (datagram.Length > RadiusPacketBuffer.MaxPacketLength)
					continue;
				Buffer.BlockCopy(datagram, 0, buffer.Data, 0, datagram.Length);
				buffer.DataLength = datagram.Length;
				buffer.RemoteEndPoint = from;
				buffers.WaitOne();
				ThreadPool.QueueUserWorkItem(Process, buffer);
			}
		}

		private void Process(object state)
		{
			var buffer = (RadiusPacketBuffer)state;
			try
			{
				buffer.Parse();
				if (IsValidForConnection(buffer))
					ProcessRadiusPacketBuffer(buffer);
			}
			catch (Exception) { }
			finally
			{
				buffers.Release();
			}
		}
	}
}
