// Stand-in for the client of the AuthLite licence server (the Quick Start's web service reference).
// The licence server can't be had, so this client refuses every activation by throwing; it hands out
// no licence key, and the licence check stays in force.
using System.Net;

namespace Melvator.AuthLite.SimpleSetup.UI.Task.WebAutoLicense
{
	/// <summary>
	/// Client of the licence server's activation calls.
	/// </summary>
	public class AutoLicense
	{
		/// <summary>Milliseconds a call may take.</summary>
		public int Timeout { get; set; }

		public string UserAgent { get; set; }

		/// <summary>
		/// Would return the licence key for a purchased order; always throws.
		/// </summary>
		public string ActivateOrder(string licenseId, string orderNumber)
		{
			throw Refuse(licenseId);
		}

		/// <summary>
		/// Would return an evaluation licence key; always throws.
		/// </summary>
		public string ActivateEvaluation(string licenseId, string name, string email, string phone)
		{
			throw Refuse(licenseId);
		}

		private static WebException Refuse(string licenseId)
		{
			return new WebException(string.Format("No licence server: activation of {0} refused.", licenseId));
		}
	}
}
