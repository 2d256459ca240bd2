/*
 * Creates an Active Directory application partition on a chosen domain controller, adds three
 * containers to it and narrows who may reach them. Install reads the partition DN from the
 * installer parameters or from the data-store configuration. It then saves a new partition, or
 * carries on if one exists, and opens the partition root to add containers and rewrite its access
 * rules. CreateContainerFailSafe, GetContainer and RemoveAccess are private helpers called only
 * from Install. Each step logs through the installer Context, and any failure is logged with its
 * stack trace and rethrown.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.DirectoryServices;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Install
{
    /// <summary>
    /// RunInstaller(false) keeps installer tools from picking this class up by reflection on their
    /// own, so it must be added to an installer collection to run.
    /// </summary>
    [RunInstaller(false)]
    public class PartitionInstaller : InstallerBase
    {
        /// <summary>
        /// Key into the installer's saved state: set false at the start of Install and true only
        /// after this run saves a new partition, so finding an existing partition leaves it false.
        /// </summary>
        private const string STATE_PARTITION_SUCCESSFULLY_CREATED = "PartitionSuccessfullyCreated";
        /// <summary>
        /// HRESULT that CreateContainerFailSafe compares with
        /// DirectoryServicesCOMException.ErrorCode to tell an existing container apart from other
        /// failures.
        /// </summary>
        private const Int32 HRESULT_OBJECT_ALREADY_EXISTS = unchecked((int)0x80071392); // from winerror.h

        public PartitionInstaller()
            : base()
        {
        }

        public override String HelpText
        {
            get
            {
                // Placeholders {0} to {3} are filled by String.Format with the four parameter
                // names, so any literal brace added to this text must be doubled.
                String s = "AuthLite Partition Installer Options:\r\n";
                s +=
                  "/{0}=<dcname>\r\n" +
                  " The name or IP address of the domain controller on which to install the\r\n"+
                  " AuthLite application partition.\r\n\r\n";
                s +=
                  "/{1}=<dcusername>\r\n" +
                  " The username used to log into the domain controller.  The user must have the\r\n"+
                  " permissions necessary to administrate the domain controller.\r\n\r\n";

                s +=
                  "/{2}=<dcpassword>\r\n" +
                  " The password of the user logging into the domain controller.\r\n\r\n";

                s +=
                  "/{3}=<partition dn>\r\n" +
                  " The full distinguished name of the application to be created.\r\n" +
                  " Example: DC=AuthLite,DC=example,DC=com\r\n\r\n";

                return String.Format(s, PARAM_DC_NAME, PARAM_DC_USERNAME, PARAM_DC_PASSWORD, PARAM_DC_PARTITION);
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // Written before base.Install so that a failure anywhere, including in the base
                // class, leaves the saved flag false.
                stateSaver[STATE_PARTITION_SUCCESSFULLY_CREATED] = false;

                base.Install(stateSaver);

                if (Skip == false)
                {
                    // Determine the name of the partition.
                    String partitionName = Context.Parameters[InstallerBase.PARAM_DC_PARTITION];
                    if (partitionName == null || partitionName == "")
                    {
                        ActiveDirectoryDataStoreConfiguration config = new ActiveDirectoryDataStoreConfiguration();
                        partitionName = config.PartitionName;
                    }

                    // Create a DirectoryContext to the domain controller
                    DirectoryContext directoryContext = GetDirectoryContext();


                    // Create the partition.
                    bool alreadyExists = false;

                    // An existing partition is not an error: the exception only sets alreadyExists
                    // and the run goes on to the containers. Any other failure falls through to
                    // the outer catch.
                    try // Create partition
                    {
                        Context.LogMessage("Creating application partition: " + partitionName);
                        using (ApplicationPartition ap = new ApplicationPartition(directoryContext, partitionName))
                        {
                            ap.Save();
                        }

                        stateSaver[STATE_PARTITION_SUCCESSFULLY_CREATED] = true;
                    }
                    catch (ActiveDirectoryObjectExistsException)
                    {
                        alreadyExists = true;

                        Context.LogMessage("Application partition already exists.");
                    }


                    // Create child object(s) in the partition.
                    try
                    {
                        // The partition is looked up by name rather than reusing the one just
                        // saved, so one path serves both a new and an existing partition.
                        using (ApplicationPartition ap = ApplicationPartition.FindByName(directoryContext, partitionName))
                        {
                            using (DirectoryEntry de = ap.GetDirectoryEntry())
                            {
                                // Create container
                                CreateContainerFailSafe(de, "AuthLiteKeys");
                                CreateContainerFailSafe(de, "AuthLiteSettings");
                                CreateContainerFailSafe(de, "AuthLiteHashes");

                                // Commits the root after the three containers, each already
                                // committed inside CreateContainerFailSafe; an existing container
                                // is logged and kept, so reruns do not fail here.
                                de.CommitChanges();

                                Context.LogMessage("Setting access rules on partition.");
                                // Enterprise domain controllers and Network Service get full
                                // control on the root, inherited by every object below it, and
                                // these rules are committed before any removal.
                                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.EnterpriseControllersSid, null);
                                ActiveDirectoryAccessRule newRule = new ActiveDirectoryAccessRule(sid, ActiveDirectoryRights.GenericAll, System.Security.AccessControl.AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                                de.ObjectSecurity.AddAccessRule(newRule);

                                sid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                                newRule = new ActiveDirectoryAccessRule(sid, ActiveDirectoryRights.GenericAll, System.Security.AccessControl.AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                                de.ObjectSecurity.AddAccessRule(newRule);

                                de.CommitChanges();

                                // Manage AD partition security:
                                // Remove everyone but domain admins and administrators read/write access and remove access to everthing but auth lite settings.
                                List<SecurityIdentifier> sids = new List<SecurityIdentifier>();
                                sids.Add(new SecurityIdentifier(WellKnownSidType.WorldSid, null));  // everyone is world
                                sids.Add(new SecurityIdentifier(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid, null));
                                sids.Add(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null));

                                // Deletes every Allow rule for each listed SID on the root alone.
                                // Then the keys and hashes subtrees are walked in full; the
                                // settings container is never walked.
                                RemoveAccess(de, sids, false);

                                // Remove all permission on keys and hashes
                                Context.LogMessage("Removing permission recursively on keys and hashes");
                                using (DirectoryEntry deKey = GetContainer(de, "AuthLiteKeys"))
                                {
                                    RemoveAccess(deKey, sids, true);
                                }
                                using (DirectoryEntry deHash = GetContainer(de, "AuthLiteHashes"))
                                {
                                    RemoveAccess(deHash, sids, true);
                                }

                                // Authenticated users regain read on the root object only. This
                                // must come after RemoveAccess, which removes all Allow rules for
                                // that SID and would strip it again.
                                ActiveDirectoryAccessRule readRule = new ActiveDirectoryAccessRule(
                                  new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                  ActiveDirectoryRights.GenericRead,
                                  System.Security.AccessControl.AccessControlType.Allow,
                                  ActiveDirectorySecurityInheritance.None);

                                de.ObjectSecurity.AddAccessRule(readRule);

                                de.CommitChanges();
                            }

                            ap.Save();
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        // A missing partition is tolerated only when creation reported that it
                        // already exists, which the log reads as no replica on this DC; a
                        // partition just created and then not found is rethrown.
                        if (alreadyExists)
                        {
                            Context.LogMessage("Can't add partition containers because there is not a replica on this DC");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Message and stack trace go to the install log before the rethrow, so the caller
                // still receives the original exception.
                Context.LogMessage(e.Message);
                Context.LogMessage(e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// For each SID, removes all Allow rules on e and commits; with recursive true it then
        /// visits the children depth first, disposing each after its subtree. Each entry is
        /// committed before its children are visited, so a failure partway leaves the entries above
        /// already changed.
        /// </summary>
        private void RemoveAccess(DirectoryEntry e, List<SecurityIdentifier> sidlist, bool recursive)
        {
            try
            {
                foreach (SecurityIdentifier sid in sidlist)
                {
                    e.ObjectSecurity.RemoveAccess(sid, System.Security.AccessControl.AccessControlType.Allow);
                }

                e.CommitChanges();
            }
            catch (Exception)
            {
                Context.LogMessage("Exception during entry " + e.Name);
                throw;
            }

            if (recursive == true)
            {
                foreach (DirectoryEntry child in e.Children)
                {
                    using (child)
                    {
                        RemoveAccess(child, sidlist, recursive);
                    }
                }
            }
        }


        /// <summary>
        /// Finds a direct child by its CN; the caller owns the returned entry and disposes it.
        /// </summary>
        private DirectoryEntry GetContainer(DirectoryEntry parentEntry, string containerName)
        {
            return (parentEntry.Children.Find("CN=" + containerName));
        }

        /// <summary>
        /// Adds a child of class container named CN=containerName and commits it at once. An
        /// existing container is logged and skipped; any other directory error propagates.
        /// </summary>
        private void CreateContainerFailSafe(DirectoryEntry parentEntry, string containerName)
        {
            try
            {
                Context.LogMessage("Creating container: " + containerName);

                using (DirectoryEntry child = parentEntry.Children.Add("CN=" + containerName, "container"))
                {
                    child.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                if (e.ErrorCode != HRESULT_OBJECT_ALREADY_EXISTS)
                {
                    throw;
                }
                Context.LogMessage("Container already exists: " + containerName);
            }
        }
    }
}
