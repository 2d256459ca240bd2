/*
 * Works out this machine's license identity and activation state when constructed, then activates
 * a license through the AutoLicense web service and stores the returned key. The license id is the
 * upper-cased NetBIOS domain name on a domain-joined machine, otherwise the upper-cased machine
 * name. The key is read from Active Directory when domain-joined and from the registry otherwise,
 * but only on a domain controller or a standalone machine. Both public Activate overloads go
 * through one private Activate that calls the service, writes the key, signals a settings reload
 * and turns any exception into a failure result.
 */
using System;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.ActiveDirectory;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;
using Melvator.AuthLite.DataStore.WindowsRegistry;
using Melvator.AuthLite.SimpleSetup.UI.Task.WebAutoLicense;
using Melvator.Util;
using log4net;

namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// Uses the AuthLite license service to relay for registration.
	/// </summary>
	class WebServiceActivationTask : IActivationTask
	{
		private	static readonly ILog log = LogManager.GetLogger(typeof(WebServiceActivationTask));
		/// <summary>
		/// Takes the license id and returns the key from the service, so both request kinds share
		/// one store-and-report path.
		/// </summary>
		private delegate string Activator(string licenseId);
		private AutoLicense licenseService;
		private string licenseId;
		private string licenseKey;
		private string existingOrderNumber;
		/// <summary>
		/// Set as a field initializer, so it already exists when the constructor body calls the
		/// Init methods.
		/// </summary>
		private IDomainTask domainTask = new SimpleDomainTask();
		
		/// <summary>
		/// Initializes the task.
		/// </summary>
		public WebServiceActivationTask()
		{
			this.licenseService = new AutoLicense();
			this.licenseService.Timeout = 60000;
			this.licenseService.UserAgent = "AuthLite Simple Setup ($Id: WebServiceActivationTask.cs 2430 2010-09-05 06:12:04Z builder $)";

			this.InitLicenseId();
			this.InitExistingOrderNumber();
			this.InitLicenseKey();
		}
		
		public string LicenseId
		{
			get { return this.licenseId; }
		}
		
		public bool IsLicenseActivated
		{
			// A missing or empty key is not activated.
			get { return !string.IsNullOrEmpty(this.licenseKey); }
		}
		
		public bool IsActivatableMachine
		{
			// A domain member that is not a domain controller gives false, so its key is never
			// loaded and stays null.
			get { return this.domainTask.IsRunningOnDomainController || !this.domainTask.IsJoinedToDomain; }
		}
		
		public bool IsEvaluation
		{
			// A null or empty key is not an evaluation, because the null check and StartsWith("T")
			// both fail.
			get { return this.licenseKey != null && this.licenseKey.StartsWith("T"); }
		}

		public string ExistingOrderNumber
		{
			get { return this.existingOrderNumber; }
		}

		public ActivationResult Activate(LicenseActivationRequest request)
		{
			return this.Activate(delegate(string licenseId) { return this.licenseService.ActivateOrder(licenseId, request.OrderNumber); });
		}
		
		public ActivationResult Activate(EvaluationActivationRequest request)
		{
			return this.Activate(delegate(string licenseId) { return this.licenseService.ActivateEvaluation(licenseId, request.Name, request.Email, request.Phone); });
		}
		
		private ActivationResult Activate(Activator activator)
		{
			ActivationResult result = new ActivationResult();
			try
			{
				string licenseId = this.LicenseId;
				// An exception from the service call goes to the catch below, and nothing is
				// written.
				string licenseKey = activator(licenseId);
				this.WriteLicenseKey(licenseKey);
				// Reached only after the key has been stored without an exception.
				Melvator.AuthLite.Settings.GlobalSettings.SignalReload();
				result.Status = ActivationStatus.Success;
			}
			catch (Exception ex)
			{
				// A failure in the service call, the write or the reload gives GeneralFailure with
				// the exception's message, so this method does not throw those to its caller.
				result.Message = ex.Message;
				result.Exception = ex;
				result.Status = ActivationStatus.GeneralFailure;
			}
			return result;
		}

		private void InitLicenseId()
		{
			log.Debug("Initializing License ID.");
			if (this.domainTask.IsJoinedToDomain)
			{
				this.licenseId = this.domainTask.NetbiosDomainName.ToUpper();
				log.DebugFormat("License ID (domain): {0}", this.licenseId);
			}
			else
			{
				this.licenseId = System.Environment.MachineName.ToUpper();
				log.DebugFormat("License ID (standalone): {0}", this.licenseId);
			}
		}
		
		private void InitLicenseKey()
		{
			log.Debug("Initializing license key.");
			// On a machine that cannot be activated the key stays null, so IsLicenseActivated is
			// false.
			if (this.IsActivatableMachine)
			{
				log.Debug("Creating data store.");
				IDataStore dataStore = this.CreateDataStore();
				try
				{
					log.Debug("Connecting to data store.");
					dataStore.Connect();
					log.Debug("Retrieving License setting.");
					AuthLiteSetting licenseKeySetting = dataStore.RetrieveSetting("License");
					if (licenseKeySetting == null)
					{
						this.licenseKey = null;
					}
					else
					{
						this.licenseKey = licenseKeySetting.Value;
					}
					// Logs only whether a key exists, never its value.
					log.DebugFormat("Received license key: {0}", this.licenseKey == null ? "(none)" : "(present)");
				}
				finally
				{
					// Runs in finally, so the store is released even if Connect or RetrieveSetting
					// throws.
					DisposeUtil.SafeDispose(dataStore);
				}
			}
			else
			{
				log.Debug("Machine is not activatable.");
			}
		}
		
		private void InitExistingOrderNumber()
		{
			log.Debug("Loading pre-set order number.");
			// Always read from the registry, even on a domain-joined machine.
			using (RegistryDataStore dataStore = new RegistryDataStore())
			{
				dataStore.Connect();
				AuthLiteSetting orderNumberSetting = dataStore.RetrieveSetting("OrderNumber");
				if (orderNumberSetting == null)
				{
					this.existingOrderNumber = null;
				}
				else
				{
					this.existingOrderNumber = orderNumberSetting.Value;
				}
				log.DebugFormat("Order number: {0}", this.existingOrderNumber);
			}
		}

		private void WriteLicenseKey(string licenseKey)
		{
			// Uses the same "License" name that InitLicenseKey reads. The licenseKey field is not
			// updated here, so the properties still show the state from construction.
			AuthLiteSetting setting = new AuthLiteSetting("License", licenseKey);
			IDataStore store = this.CreateDataStore();
			try
			{
				store.Connect();
				store.CreateSetting(setting);
			}
			finally
			{
				DisposeUtil.SafeDispose(store);
			}
		}
		
		private IDataStore CreateDataStore()
		{
			IDataStore dataStore;
			// Makes the same domain check as InitLicenseId, so the id and the store both follow
			// the machine's domain membership.
			if (this.domainTask.IsJoinedToDomain)
			{
				log.Debug("Machine is joined to domain.  Creating ActiveDirectoryDataStore.");
				dataStore = new ActiveDirectoryDataStore
				{
					Config = new ActiveDirectoryDataStoreConfiguration(),
				};
			}
			else
			{
				log.Debug("Machine is standalone.  Creating RegistryDataStore.");
				dataStore = new RegistryDataStore();
			}
			return dataStore;
		}
	}
}
