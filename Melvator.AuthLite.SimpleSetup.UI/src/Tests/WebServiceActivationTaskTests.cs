/*
 * Runs WebServiceActivationTask against the real local-machine registry, so the tests need rights
 * to write there. SetUp records whether the vendor key already exists, and TearDown deletes the
 * whole tree only when it did not, so settings that were already on the machine survive.
 */
namespace Melvator.AuthLite.SimpleSetup.UI.Task.Tests
{
	using Microsoft.Win32;
	using NUnit.Framework;

	[TestFixture]
	public class WebServiceActivationTaskTests
	{
		private const string VENDOR_KEY = @"Software\Melvator Software";

		/// <summary>
		/// True when the vendor key was absent before the current test; SetUp sets it again before
		/// each test.
		/// </summary>
		private bool createdVendorKey;

		/// <summary>
		/// On a standalone machine the task keeps its settings in the local machine's registry; a
		/// key tree it creates there is removed again.
		/// </summary>
		[SetUp]
		public void SetUp()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(VENDOR_KEY))
			{
				this.createdVendorKey = key == null;
			}
		}

		[TearDown]
		public void TearDown()
		{
			if (this.createdVendorKey)
			{
				// The false argument means no exception when the task never created the key.
				Registry.LocalMachine.DeleteSubKeyTree(VENDOR_KEY, false);
			}
		}

		[Test]
		public void RefusedActivationFailsAndStoresNoLicense()
		{
			WebServiceActivationTask task = new WebServiceActivationTask();
			// The asserts below only mean something on such a machine, so the test stops here
			// otherwise.
			Assert.IsTrue(task.IsActivatableMachine && !task.IsLicenseActivated, "needs an unlicensed standalone machine");

			ActivationResult[] results =
			{
				task.Activate(new LicenseActivationRequest("ORD-1")),
				task.Activate(new EvaluationActivationRequest("Ada", "ada@example.org", "555-0100")),
			};

			foreach (ActivationResult result in results)
			{
				// Each refused request must carry its exception, with Message copied from that
				// exception's message.
				Assert.AreEqual(ActivationStatus.GeneralFailure, result.Status);
				Assert.IsNotNull(result.Exception);
				Assert.AreEqual(result.Exception.Message, result.Message);
			}
			// A new instance is checked, so nothing held in the first task's memory can hide
			// whether a licence was stored.
			Assert.IsFalse(new WebServiceActivationTask().IsLicenseActivated);
		}

		[Test]
		public void AnEmptyLicenseSettingIsNoActivation()
		{
			// An empty License value must read as not activated; the finally block removes only
			// that value and leaves the keys for TearDown.
			using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(VENDOR_KEY + @"\AuthLite\Settings"))
			{
				settings.SetValue("License", "");
			}

			try
			{
				Assert.IsFalse(new WebServiceActivationTask().IsLicenseActivated);
			}
			finally
			{
				using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(VENDOR_KEY + @"\AuthLite\Settings", true))
				{
					settings.DeleteValue("License");
				}
			}
		}
	}
}
