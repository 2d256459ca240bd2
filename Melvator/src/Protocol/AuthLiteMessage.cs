namespace Melvator.AuthLite.Protocol
{
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// One message of the AuthLite protocol: a request carries one request part, a response the
	/// matching response part or an error.
	/// </summary>
	public class AuthLiteMessage
	{
		public AuthLiteErrorMessage ErrorMessage { get; set; }

		public AuthLiteKeyRequest KeyRequestMessage { get; set; }

		public AuthLiteKeyResponse KeyResponseMessage { get; set; }

		public AuthLiteSettingsRequest SettingsRequestMessage { get; set; }

		public AuthLiteSettingsResponse SettingsResponseMessage { get; set; }

		public AuthLiteProvisionRequest ProvisionRequestMessage { get; set; }

		public AuthLiteProvisionResponse ProvisionResponseMessage { get; set; }

		public AuthLiteValidationRequest ValidationRequestMessage { get; set; }

		public AuthLiteValidationResponse ValidationResponseMessage { get; set; }

		public AuthLiteHashValidationRequest HashValidationRequestMessage { get; set; }

		public AuthLiteHashValidationResponse HashValidationResponseMessage { get; set; }

		public AuthLiteMsChap2ValidationRequest MsChap2ValidationRequestMessage { get; set; }

		public AuthLiteMsChap2ValidationResponse MsChap2ValidationResponseMessage { get; set; }

		public AuthLiteNtlmValidationRequest NtlmValidationRequestMessage { get; set; }

		public AuthLiteNtlmValidationResponse NtlmValidationResponsMessage { get; set; }

		/// <summary>
		/// Serves as request and as response of the NPS RADIUS extension.
		/// </summary>
		public AuthLiteNpsRadiusMessage NpsRadiusMessage { get; set; }

		/// <summary>
		/// Gets the type of the request part that is set (the first one, in the order above), or
		/// null when none is.
		/// </summary>
		[XmlIgnore]
		public Type MessageType
		{
			get
			{
				object part = (object)KeyRequestMessage ?? (object)SettingsRequestMessage ?? (object)ProvisionRequestMessage
					?? (object)ValidationRequestMessage ?? (object)HashValidationRequestMessage
					?? (object)MsChap2ValidationRequestMessage ?? (object)NtlmValidationRequestMessage ?? NpsRadiusMessage;
				return part == null ? null : part.GetType();
			}
		}
	}

	public class AuthLiteErrorMessage
	{
		public long Code { get; set; }

		public string Message { get; set; }
	}
}
