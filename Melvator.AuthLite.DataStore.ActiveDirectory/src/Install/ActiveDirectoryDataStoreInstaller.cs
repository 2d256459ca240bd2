/*
 * Runs the schema, partition and replication installers as children of one installer, and skips
 * each unless its command-line parameter is true. Install sets the three Skip flags from the
 * install context and then hands off to the base Installer, which runs the children in the order
 * they were added.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.Collections;
using System.Configuration.Install;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Install
{
	/// <summary>
	/// Installer class for the Active Directory DataStore for AuthLite.
	/// </summary>
	[RunInstaller(true)]
	public class ActiveDirectoryDataStoreInstaller : Installer
	{
		#region Constants
		/// <summary>
		/// Parameter names looked up in the install context; an absent parameter reads as false, so
		/// by default nothing is installed.
		/// </summary>
		public const string PARM_RUN_PARTITION_INSTALLER = "RunPartitionInstaller";
		public const string PARM_RUN_SCHEMA_INSTALLER = "RunSchemaInstaller";
		public const string PARM_RUN_REPLICATION_INSTALLER = "RunReplicationInstaller";
		#endregion
		
		public override string HelpText { get {
				return String.Format(
@"AuthLite Installer Options:
By default, this installer does nothing at all.  You need to explicity set
one of the following options to make it do something.

See the individual installer help sections for information on their own
particular parameters.  To save typing, any parameters that are duplicated
may be specified only once at the beginning of the command line, instead of
specifying over and over.

/{0}=<true|false>
 Whether or not to install the AuthLite application partition.
 Defaults to false.

/{1}=<true|false>
 Whether or not to install the AuthLite schema.
 Defaults to false.

/{2}=<true|false>
 Whether or not to set up replication.
 Defaults to false.

" + base.HelpText,
				PARM_RUN_PARTITION_INSTALLER, PARM_RUN_SCHEMA_INSTALLER, PARM_RUN_REPLICATION_INSTALLER);
			} }
		
		
		private PartitionInstaller partitionInstaller;
		private SchemaInstaller schemaInstaller;
		private PartitionReplicationInstaller replicationInstaller;
		
		
		public ActiveDirectoryDataStoreInstaller() {
			partitionInstaller = new PartitionInstaller();
			schemaInstaller = new SchemaInstaller();
			replicationInstaller = new PartitionReplicationInstaller();
			
			// The base Installer runs children in collection order, so the schema is installed
			// before the partition and replication.
			this.Installers.Add(schemaInstaller);
			this.Installers.Add(partitionInstaller);
			this.Installers.Add(replicationInstaller);
		}
		
		
		public override void Install(IDictionary stateSaver) {
			// Mono's installutil sets no context: take the parameters from its command line.
			if (Context == null) { Context = new InstallContext(null, Array.ConvertAll(Environment.GetCommandLineArgs(), a => a.TrimStart('/', '-'))); }
			partitionInstaller.Skip = ! Context.IsParameterTrue(PARM_RUN_PARTITION_INSTALLER);
			schemaInstaller.Skip = ! Context.IsParameterTrue(PARM_RUN_SCHEMA_INSTALLER);
			replicationInstaller.Skip = ! Context.IsParameterTrue(PARM_RUN_REPLICATION_INSTALLER);
			
			// Must follow the Skip assignments, since this base call is what invokes each child's
			// Install.
			base.Install(stateSaver);
		}
	}
}
