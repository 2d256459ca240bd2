using System;

namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// How an activation ended.
	/// </summary>
	enum ActivationStatus
	{
		GeneralFailure,
		Success
	}

	/// <summary>
	/// The outcome of an activation; on failure, its message and exception.
	/// </summary>
	class ActivationResult
	{
		public ActivationStatus Status { get; set; }

		public string Message { get; set; }

		public Exception Exception { get; set; }
	}
}
