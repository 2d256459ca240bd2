namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// Activates the AuthLite licence of this machine or domain.
	/// </summary>
	interface IActivationTask
	{
		/// <summary>
		/// The ID the licence is activated for.
		/// </summary>
		string LicenseId { get; }

		bool IsLicenseActivated { get; }

		/// <summary>
		/// Whether activation can be done from this machine.
		/// </summary>
		bool IsActivatableMachine { get; }

		/// <summary>
		/// The order number stored for activation, or null.
		/// </summary>
		string ExistingOrderNumber { get; }

		ActivationResult Activate(LicenseActivationRequest request);

		ActivationResult Activate(EvaluationActivationRequest request);
	}
}
