/*
 * Holds the domain controller name, credentials and application partition name for the Active
 * Directory data store, and fills in defaults for values that are not set. Both constructors and
 * every setter call SetDefaults. SetDefaults replaces an empty controller name with this machine's
 * host name and, when no partition is set, derives one from the computer's domain. The
 * PartitionName getter retries that derivation on each read and throws when it still finds no
 * domain. GetDomainDN does the domain lookup and is virtual, so a subclass can supply the domain
 * DN instead.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.DirectoryServices;
using Melvator.Configuration;
using log4net;
using System.DirectoryServices.ActiveDirectory;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Configuration
{
	/// <summary>
	/// This class is a configuration POCO for the ActiveDirectory AuthLite DataStore.
	/// </summary>
	public class ActiveDirectoryDataStoreConfiguration
	{
		#region Constructor
		/// <summary>
		/// Fields are assigned directly before SetDefaults runs, so configured values are kept as
		/// given and only missing ones get defaults.
		/// </summary>
		public ActiveDirectoryDataStoreConfiguration(IConfiguration config) {
			dcName = config["DomainControllerName"];
			username = config["DomainControllerUsername"];
			password = config["DomainControllerPassword"];
			partition = config["DomainControllerPartition"];
			SetDefaults();
		}
		
		public ActiveDirectoryDataStoreConfiguration() {
			SetDefaults();
		}
		#endregion
		
		#region Fields
		private static readonly ILog log = LogManager.GetLogger(typeof(ActiveDirectoryDataStoreConfiguration));
		
		private string dcName;
		#endregion
		
		#region Domain Controller Name
		public string DomainControllerName {
			get { return dcName; }
			set {
				dcName = value;
				SetDefaults();
			}
		}
		#endregion
		
		#region Domain Controller Credentials
		private string username;
		private string password;

		/// <summary>
		/// Gets the username to use when connecting to the domain controller.
		/// </summary>
		public string DomainControllerUsername {
			get { return username; }
			set {
				username = value;
				SetDefaults();
			}
		}
		/// <summary>
		/// Gets the password to use when connecting to the domain controller.
		/// </summary>
		public string DomainControllerPassword {
			get { return password; }
			set {
				password = value;
				SetDefaults();
			}
		}
		#endregion
		
		#region LDAP Partition Name
		private string partition;
		
		/// <summary>
		/// Gets the Active Directory application partition name used by AuthLite.
		/// Defaults to <c>DC=AuthLite,<i>DomainDN</i></c>.
		/// </summary>
		public string PartitionName {
			get {
				// Retried on every read while the partition is still empty, so a domain lookup
				// that failed earlier is attempted again.
				LazySetDefaultPartitionName();
				
				if (partition == null)
					throw new DataStoreException("Unable to determine AuthLite Active Directory partition name.  Are we connected to a domain?");
				return partition;
			}
			set {
				partition = value;
				SetDefaults();
			}
		}
		#endregion
		
		
		//-----------------
		// OBJECT OVERRIDES
		//-----------------
		#region ToString()
		public override string ToString()
		{
			StringBuilder b = new StringBuilder();
			b.Append(this.GetType().Name).Append("[")
				.Append("DomainControllerName=").Append(dcName)

				.Append("; PartitionName=").Append(partition)

				.Append("; Username=").Append(username).Append("; Password=");

			// The password itself is never written out; only a placeholder follows its label.
			b.Append("*secret*]");

			return b.ToString();
		}
		#endregion
		
		
		//-----------
		// INTERNALS
		//-----------
		#region LazySetDefaultPartitionName()
		/// <summary>
		/// Lazy initializes <i>partition</i> to <i>DC=AuthLite,DomainDN</i>.
		/// </summary>
		private void LazySetDefaultPartitionName()
		{
			// An empty string counts as unset, the same as null. The check is repeated inside the
			// lock so a thread that waited on the lock skips the lookup once another thread has
			// set the value.
			if (partition == null || partition.Length <= 0)
			{
				lock (this)
				{
					if (partition == null || partition.Length <= 0)
					{
						log.DebugFormat("No application partition set.  Setting default...");
						// For a domain DN of DC=example,DC=com the default becomes
						// DC=AuthLite,DC=example,DC=com.
						string defaultDomainDN = GetDomainDN();
						if (defaultDomainDN != null)
							partition = "DC=AuthLite," + defaultDomainDN;
						else
						{
							log.WarnFormat("No default domain found.  No default has been set.");
							// Left null so the PartitionName getter throws instead of returning an
							// empty name.
							partition = null;
						}
					}
				}
			}
		}
		#endregion
		#region SetDefaults()
		/// <summary>
		/// Sets values that are not explicitly set by the user to common, default values.
		/// </summary>
		private void SetDefaults()
		{
			log.DebugFormat("Setting configuration defaults.");
			// default DC machine name is this machine
			if (dcName == null || dcName.Length <= 0) {
				log.DebugFormat("No DC name set.  Setting default...");
				dcName = Dns.GetHostName();
				log.DebugFormat("DC name defaulted to: {0}", dcName);
			}
			
			LazySetDefaultPartitionName();
		}
		#endregion
		protected internal virtual string GetDomainDN()
		{
			string defaultDomainDN;
			Domain defaultDomain = null;
			try
			{
				log.Debug("Looking up this machine's domain...");
				// Any exception from the lookup is logged and swallowed, so a machine outside a
				// domain yields a null DN instead of an error.
				defaultDomain = Domain.GetComputerDomain();
			}
			catch (Exception ex)
			{
				log.Warn("Unable to determine this machine's domain.", ex);
			}
			if (defaultDomain != null)
			{
				using (Domain d = defaultDomain)
				{
					log.Debug("Computer domain found.  Getting domain entry for domain.");
					using (DirectoryEntry domainEntry = defaultDomain.GetDirectoryEntry())
					{
						log.Debug("Extract distinguishedName from computer domain entry.");
						// Read from the domain's root entry; the Domain and the entry are both
						// disposed once the value has been copied into a string.
						defaultDomainDN = domainEntry.Properties["distinguishedName"].Value.ToString();
					}
				}
				log.DebugFormat("Application partition defaulted to: {0}", partition);
			}
			else
				defaultDomainDN = null;
			return defaultDomainDN;
		}
	}
}
