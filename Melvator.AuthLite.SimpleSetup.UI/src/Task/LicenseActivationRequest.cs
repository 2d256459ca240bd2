namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// Activation of a purchased licence by its order number.
	/// </summary>
	class LicenseActivationRequest
	{
		public LicenseActivationRequest(string orderNumber)
		{
			this.OrderNumber = orderNumber;
		}

		public string OrderNumber { get; private set; }
	}
}
