using Clutch.Radius.Common;


namespace Melvator.AuthLite.Service.Connectors.Radius
{
	/// <summary>
	/// Connector error due to failed authentication.
	/// </summary>
	public class RadiusRejectionException : RadiusConnectorException
	{
		/// <summary>
		/// Only the two-argument constructor chooses the code; the parameterless and message-only
		/// constructors both leave it as AccessReject.
		/// </summary>
		private RadiusCodeType codeType;

		/// <inheritdoc/>
		public RadiusRejectionException()
			: this("Authentication failed.")
		{
		}

		/// <inheritdoc/>
		public RadiusRejectionException(string message)
			: this(message, RadiusCodeType.AccessReject)
		{
		}

		/// <inheritdoc/>
		public RadiusRejectionException(
			string message, RadiusCodeType codeType)
			: base(message)
		{
			this.codeType = codeType;
		}

		/// <summary>
		/// The type of rejection code.
		/// </summary>
		public RadiusCodeType CodeType
		{
			get { return codeType; }
		}
	}
}
