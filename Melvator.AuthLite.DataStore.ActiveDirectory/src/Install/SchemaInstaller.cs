/*
 * Installs the AuthLite schema into the forest's schema partition from two embedded LDIF
 * resources, unless the parent installer has set Skip. The connection goes to the schema role
 * owner, using the credentials from the install context. Attribute definitions are imported before
 * class definitions, and the schema cache is refreshed after each import.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Install
{
	[RunInstaller(false)]
	public class SchemaInstaller : InstallerBase
	{
		#region Constants
		public const string PARAM_IGNORE_EXISTING_SCHEMA_OBJECTS = "IgnoreExistingSchemaObjects";
		
		/// <summary>
		/// Key in the installer state dictionary; it stays false unless both imports finish.
		/// </summary>
		private const string STATE_SCHEMA_SUCCESSFULLY_CREATED = "SchemaSuccessfullyCreated";
		#endregion
		
		public override String HelpText { get {
			return String.Format(
@"AuthLite Schema Installer Options:
/{0}=<dcname>
 The name or IP address of the domain controller on which to install the
 AuthLite schema.

/{1}=<dcusername>
 The username used to log into the domain controller.  The user must have the
 permissions necessary to administrate the domain controller.

/{2}=<dcpassword>
 The password of the user logging into the domain controller.

/{3}=<true|false>
 If true, existing schema entries will be silently ignored.
 If false, existing schema entries will cause the installation to fail.
 Defaults to false.

",
			PARAM_DC_NAME, PARAM_DC_USERNAME, PARAM_DC_PASSWORD, PARAM_IGNORE_EXISTING_SCHEMA_OBJECTS);
		} }
		
		public override void Install(IDictionary stateSaver)
		{
			try
			{
				// prepare the deferred undo state.  By default, if an exception is thrown at any
				// time, we assume that the schema was not created.
				stateSaver[STATE_SCHEMA_SUCCESSFULLY_CREATED] = false;
				
				// do simple configuration
				base.Install(stateSaver);
				
				// actually don't do anything if the parent installer asked us not to.
				if (!Skip)
				{
					// setup configuration
					DirectoryContext directoryContext = GetSchemaContext();
					// These resource names must match those embedded in the assembly. A missing
					// resource makes GetManifestResourceStream return null, and the StreamReader
					// constructor then throws.
					using (StreamReader schemaAttributesLdif = new StreamReader(this.GetType().Assembly.GetManifestResourceStream("Melvator.AuthLite.DataStore.ActiveDirectory.Ldif.AuthLiteSchemaTemplate-Attributes.ldif")))
					using (StreamReader schemaClassesLdif = new StreamReader(this.GetType().Assembly.GetManifestResourceStream("Melvator.AuthLite.DataStore.ActiveDirectory.Ldif.AuthLiteSchemaTemplate.ldif")))
					using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(directoryContext))
					using (DirectoryEntry schemaEntry = schema.GetDirectoryEntry())
					{
						LdifBuilder ldifBuilder = new LdifBuilder();
						// Every {BaseDN} placeholder in both LDIF files is replaced with the
						// schema container's distinguished name.
						ldifBuilder.BaseDn = schemaEntry.Properties["distinguishedName"].Value.ToString();
						// Convert.ToBoolean returns false when the parameter is absent and throws
						// on text other than true or false.
						ldifBuilder.IgnoreObjectAlreadyExists =
							Convert.ToBoolean(Context.Parameters[PARAM_IGNORE_EXISTING_SCHEMA_OBJECTS]);
						
						Context.LogMessage(String.Format("Building attributes schema under: {0}", ldifBuilder.BaseDn));
						ldifBuilder.ImportLdif(schemaAttributesLdif, schemaEntry);
						// Reloads the cached schema so the attributes just created are known
						// before the class definitions are read.
						schema.RefreshSchema();
						
						Context.LogMessage(String.Format("Building class schema under: {0}", ldifBuilder.BaseDn));
						ldifBuilder.ImportLdif(schemaClassesLdif, schemaEntry);
						schema.RefreshSchema();
						
						// normal schema install operations were successful, so record
						// that the schema was created.
						stateSaver[STATE_SCHEMA_SUCCESSFULLY_CREATED] = true;
					}
				}
			}
			catch (Exception x)
			{
				Context.LogMessage(x.Message);
				Context.LogMessage(x.StackTrace);
				// The message and stack trace go to the install log, and the exception is rethrown
				// unchanged, which leaves the state flag false.
				throw;
			}
		}
	}
}
