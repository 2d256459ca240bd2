// Stand-in for the key-device side of the CsaLib client (CsaClientMtaThread), through which the
// Quick Start watches for an AuthLite key (YubiKey) and programs it. No key device can be reached
// here, so none is ever present: the key state stays NONE and programming a key fails.
namespace Melvator.AuthLite.Interop
{
	using System;

	/// <summary>
	/// What the inserted key is.
	/// </summary>
	public enum KeyState : uint
	{
		/// <summary>No key is inserted.</summary>
		NONE = 0,
		/// <summary>The key is programmed for another account.</summary>
		DIFFERENT_AUTHLITE_USER = 1,
		/// <summary>The key is too old to tell whom it is programmed for.</summary>
		OLD_KEY = 2,
	}

	/// <summary>
	/// What <see cref="CsaClientMtaThread.PasswordManagement"/> does.
	/// </summary>
	public enum PasswordManagementOperation : uint
	{
		/// <summary>Programs the inserted key for an account not yet integrated.</summary>
		PROGRAM_UNINTEGRATED = 1,
	}

	/// <summary>
	/// The client of the key device and of the account integration.
	/// </summary>
	public class CsaClientMtaThread
	{
		/// <summary>
		/// Raised when a key is inserted or removed; with no device present it is never raised.
		/// </summary>
		public event EventHandler KeyStateChanged;

		/// <summary>
		/// Starts watching for key devices; there are none to watch.
		/// </summary>
		public void Start()
		{
		}

		public void Stop()
		{
		}

		/// <summary>
		/// Whether the signed-in user's account is integrated with a key. Integrating one takes a
		/// key device, so no account has been integrated through this client.
		/// </summary>
		public bool IsUserIntegrated()
		{
			return false;
		}

		/// <summary>
		/// The <see cref="KeyState"/> of the inserted key: NONE, as no device is present.
		/// </summary>
		public uint GetKeyState()
		{
			return (uint)KeyState.NONE;
		}

		/// <summary>
		/// Would program the inserted key for the account; throws, as no key device is present.
		/// </summary>
		public void PasswordManagement(PasswordManagementOperation operation, string machineName, string domain,
			string username, string password, string newPassword,
			out uint provisionStatus, out uint validationStatus, out uint passwordStatus, out uint programStatus,
			out uint errorStatus, out string errorMessage, out string extendedErrorMessage, out uint status)
		{
			throw new InvalidOperationException(string.Format(
				"No AuthLite key device is present to program for {0}\\{1}.", domain, username));
		}
	}
}
