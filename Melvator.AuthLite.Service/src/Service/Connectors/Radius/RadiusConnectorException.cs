using System;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
	/// <summary>
	/// Problem occurring during RADIUS authentication.
	/// </summary>
	public class RadiusConnectorException : ConnectorException
	{
		/// <inheritdoc/>
		public RadiusConnectorException()
		{
		}

		/// <inheritdoc/>
		public RadiusConnectorException(string message)
			: base(message)
		{
		}

		/// <inheritdoc/>
		public RadiusConnectorException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
