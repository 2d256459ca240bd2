namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// Activation of an evaluation licence for the person named.
	/// </summary>
	class EvaluationActivationRequest
	{
		public EvaluationActivationRequest(string name, string email, string phone)
		{
			this.Name = name;
			this.Email = email;
			this.Phone = phone;
		}

		public string Name { get; private set; }

		public string Email { get; private set; }

		public string Phone { get; private set; }
	}
}
