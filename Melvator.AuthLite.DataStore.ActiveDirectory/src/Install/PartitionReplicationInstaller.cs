/*
 * Registers a domain controller as a replica location of an application partition. Install
 * resolves the partition DN from parameters or configuration and reads the target DC's NTDS
 * Settings DN. It then climbs from the DC's server entry to CN=Configuration and scans
 * CN=Partitions for the entry whose nCName matches the DN. The NTDS Settings DN is appended to
 * that entry's msDS-NC-Replica-Locations, and failures are logged with their stack trace and
 * rethrown.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Install
{
    public class PartitionReplicationInstaller : InstallerBase
    {
        public PartitionReplicationInstaller()
            : base()
        {
        }

        public override String HelpText
        {
            get
            {
                String s =
                  "AuthLite Partition Replication Options:\r\n" +
                  "/{0}=<target dcname>\r\n" +
                  " The name or IP address of the domain controller which will be the target of\r\n" +
                  " the replication.\r\n\r\n" +
                  "/{1}=<target dcusername>\r\n" +
                  " The username used to log into the domain controller.  The user must have the\r\n" +
                  " permissions necessary to administrate the domain controller.\r\n\r\n" +
                  "/{2}=<target dcpassword>\r\n" +
                  " The password of the user logging into the domain controller.\r\n\r\n";

                return String.Format(s, PARAM_DC_NAME, PARAM_DC_USERNAME, PARAM_DC_PASSWORD);
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // Skip is read only after base.Install has run.
                base.Install(stateSaver);

                if (Skip == false)
                {
                    // Determine the name of the partition.
                    String partitionName = Context.Parameters[PARAM_DC_PARTITION];
                    if (partitionName == null || partitionName == "")
                    {
                        ActiveDirectoryDataStoreConfiguration config = new ActiveDirectoryDataStoreConfiguration();
                        partitionName = config.PartitionName;
                    }

                    // Create a DirectoryContext to the domain controller
                    DirectoryContext directoryContext = GetDirectoryContext();

                    // Find the target DC and its directory entry.
                    DomainController targetDC = DomainController.GetDomainController(directoryContext);

                    // Find the NTDS Settings directory entry.
                    string ntdsDN;
                    // The NTDS Settings child of the server entry gives the DN stored as a replica
                    // location; both entries are disposed once the DN string has been copied out.
                    using (DirectoryEntry serverEntry = targetDC.GetDirectoryEntry())
                    using (DirectoryEntry ntdsEntry = serverEntry.Children.Find("CN=NTDS Settings"))
                    {
                        ntdsDN = ntdsEntry.Properties["distinguishedName"].Value.ToString();
                    }
                    Context.LogMessage("NTDS: " + ntdsDN);

                    // Find the configuration directory entry.
                    DirectoryEntry configEntry = targetDC.GetDirectoryEntry();
                    // Climbs one Parent at a time, disposing each entry left behind. Starting from
                    // CN=DC1,CN=Servers,CN=Site1,CN=Sites,CN=Configuration,…, the loop stops after
                    // four steps.
                    while (configEntry.Name != "CN=Configuration")
                    {
                        DirectoryEntry parentEntry = configEntry.Parent;
                        configEntry.Dispose();
                        configEntry = parentEntry;
                    }
                    Context.LogMessage("Config: " + configEntry.Properties["distinguishedName"].Value.ToString());

                    // Go through the list of application partitions to find the one we're looking for.
                    DirectoryEntry partitionsEntry = configEntry.Children.Find("CN=Partitions");

                    // nCName is compared ignoring case, as distinguished names compare. A partition DN
                    // that differs in spacing, or names no partition, matches nothing, and the install
                    // fails with no replica added.
                    bool found = false;
                    // Each child examined is disposed, the matching one after its commit, and the
                    // loop stops at the first match, so only one partition entry is changed.
                    foreach (DirectoryEntry child in partitionsEntry.Children)
                    {
                        if (string.Equals(child.Properties["nCName"].Value.ToString(), partitionName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Add our ntds to the ms-DS-NC-Replica-Locations
                            child.Properties["msDS-NC-Replica-Locations"].Add(ntdsDN);
                            // Add appended the DN to the multi-valued attribute in the local
                            // property cache; CommitChanges writes it to the directory.
                            child.CommitChanges();
                            child.Dispose();
                            found = true;
                            break;
                        }
                        child.Dispose();
                    }
                    partitionsEntry.Dispose();
                    configEntry.Dispose();
                    targetDC.Dispose();
                    // Checked only after the entries and the DomainController are disposed, so the
                    // InstallException carries just the partition name.
                    if (!found)
                    {
                        throw new InstallException("No partition named " + partitionName + " was found.");
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and rethrown, so callers receive the original exception.
                Context.LogMessage(e.Message);
                Context.LogMessage(e.StackTrace);
                throw;
            }
        }
    }
}
