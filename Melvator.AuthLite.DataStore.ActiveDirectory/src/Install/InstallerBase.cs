using System;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Configuration.Install;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Install
{
	/// <summary>
	/// Base class for AuthLite installer classes.
	/// </summary>
	[RunInstaller(false)]
	public abstract class InstallerBase : Installer
	{
		#region Constants
		/// <summary>
		/// These are installer command-line parameter names, read from Context.Parameters.
		/// </summary>
		public const string PARAM_DC_NAME = "DomainController";
		public const string PARAM_DC_USERNAME = "DomainControllerUsername";
		public const string PARAM_DC_PASSWORD = "DomainControllerPassword";
		public const string PARAM_DC_PARTITION = "DomainControllerPartition";
		#endregion

		#region Fields
		private bool skip;
		#endregion

		#region Properties
		/// <summary>
		/// Set this property to 'true' to skip execution of this installer
		/// when its parent installer is run.
		/// </summary>
		public bool Skip {
			get { return skip; }
			set { skip = value; }
		}
		#endregion

		#region Operations
		/// <summary>
		/// DirectoryContext is the domain controller context that the directory system should use.
		/// </summary>
		protected DirectoryContext GetDirectoryContext()
		{
			// domain controller and username combinations are extracted from input properties
			string dcName = Context.Parameters[PARAM_DC_NAME];
			string dcUsername = Context.Parameters[PARAM_DC_USERNAME];
			string dcPassword = Context.Parameters[PARAM_DC_PASSWORD];
			return GetDirectoryContext(dcName, dcUsername, dcPassword);
		}
		/// <summary>
		/// Uses the IP address of the forest's domain naming role owner and ignores the
		/// DomainController parameter. The credentials still come from the parameters.
		/// </summary>
		protected DirectoryContext GetNamingContext()
		{
            // first retrieve IP address of the naming role owner on the local forest
            string dcName;
            using (Domain domain = Domain.GetComputerDomain())
            using (Forest forest = domain.Forest)
            {
                dcName = forest.NamingRoleOwner.IPAddress;
            }
			string dcUsername = Context.Parameters[PARAM_DC_USERNAME];
			string dcPassword = Context.Parameters[PARAM_DC_PASSWORD];
			return GetDirectoryContext(dcName, dcUsername, dcPassword);
		}
		/// <summary>
		/// Schema updates are only accepted by the schema role owner, so the DomainController
		/// parameter is ignored here.
		/// </summary>
		protected DirectoryContext GetSchemaContext() {
            string dcName;
            using (Domain domain = Domain.GetComputerDomain())
            using (Forest forest = domain.Forest)
            {
                dcName = forest.SchemaRoleOwner.Name;
            }
            Context.LogMessage(String.Format("schema name: {0}", dcName));
			string dcUsername = Context.Parameters[PARAM_DC_USERNAME];
			string dcPassword = Context.Parameters[PARAM_DC_PASSWORD];
			return GetDirectoryContext(dcName, dcUsername, dcPassword);
		}
		protected DirectoryContext GetDirectoryContext(string dcName, string dcUsername, string dcPassword)
		{
            // A missing or empty name falls back to the configuration default, which is this
            // machine's host name.
            if (dcName == null || dcName == "")
            {
                dcName = new ActiveDirectoryDataStoreConfiguration().DomainControllerName;
            }

            DirectoryContext context;
            // The password is only used together with a username. Without a username, any password
            // given is ignored and the current user's credentials apply.
            if (dcUsername != null && dcUsername.Length > 0)
            {
                // use this domain controller and these credentials
                context = new DirectoryContext(DirectoryContextType.DirectoryServer, dcName, dcUsername, dcPassword);
            }
            else
            {
                // use this domain controller with the current user's credentials
                context = new DirectoryContext(DirectoryContextType.DirectoryServer, dcName);
            }

            return context;
		}
		#endregion
	}
}
