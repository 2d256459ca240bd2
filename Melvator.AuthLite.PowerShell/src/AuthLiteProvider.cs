/*
 * Exposes a tree of stored authentication data as a PowerShell drive. The AUTHLITE: root holds one
 * store node named after the domain; that node holds the Keys, Hashes and Settings tables, and
 * each table's children are records read from DataStore. Creating a drive builds an
 * AuthLiteDriveInfo, which picks an Active Directory store on a domain controller and a registry
 * store otherwise; all later data access goes through that drive's Store. Item lookups run through
 * GetItemHelper and listings through GetChildItemsHelper, and each takes a callback that writes,
 * returns or names what it finds. Property and content reads first resolve an item, then read its
 * public fields or properties by reflection, and Get-Content hands the values to
 * AuthLiteStringReader.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Security;

using ActiveDs;

using Melvator.Configuration;
using Melvator.Util;

namespace Melvator.AuthLite.PowerShell
{
    #region enums
    /// <summary>
    /// Levels of the drive tree, from the drive root down to a single record inside a table.
    /// </summary>
    public enum AuthLiteItemType { Root, DataStore, Table, Record };
    #endregion

    #region AuthLiteInfo classes

    /// <summary>
    /// Stands for the nodes above record level (root, store and tables). GetItemHelper and
    /// GetChildItemsHelper keep the node's display name in Domain: the domain for a store node, the
    /// table name for a table, and AUTHLITE: for the root.
    /// </summary>
    public class AuthLiteItemInfo
    {
        public AuthLiteItemType Type;
        public string Value;
        public string Path;

        public string Domain;
        public string Username;
    }

    /// <summary>
    /// Drive state shared by every provider call on this drive: the store node's name and the data
    /// store that backs it. Both are fixed once, in the constructor.
    /// </summary>
    public class AuthLiteDriveInfo : PSDriveInfo
    {
        string _domain;
        public string Domain { get { return _domain; } }
        /// <summary>
        /// Set exactly once in the constructor. GetItemHelper and GetChildItemsHelper read all
        /// records through it.
        /// </summary>
        public DataStore.IDataStore Store;

        /// <summary>
        /// Picks the backing store from the machine's role: domain controllers (primary or backup)
        /// use Active Directory, and every other machine uses the local registry.
        /// </summary>
        public AuthLiteDriveInfo(PSDriveInfo di)
            : base(di)
        {
            DomainConfigUtil.DomainInfo info = DomainConfigUtil.GetDomainInfo();
            if ((info.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController) ||
                (info.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController))
            {
                string dn;
                using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain())
                using (System.DirectoryServices.DirectoryEntry domainEntry = domain.GetDirectoryEntry())
                {
                    // The distinguished name of the computer's domain is read here; the name
                    // translator below turns it into the store node's name.
                    dn = domainEntry.Properties["distinguishedName"].Value.ToString();
                }
                NameTranslateClass nt = new NameTranslateClass();
                nt.Init(3, "");
                nt.Set(1, dn);
                // Every backslash is removed from the translated name, so it can stand as a single
                // path segment and be compared with GetChildName output.
                this._domain = nt.Get(3).Replace("\\", "");

                IConfiguration config;
                // The policy key is opened read-only and is null when absent. The settings key
                // below is created by CreateSubKey if it is missing.
                Microsoft.Win32.RegistryKey policyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Policies\\Melvator Software\\AuthLite", false);

                if (policyKey == null)
                {
                    config = new RegistryConfiguration(Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Melvator Software\\AuthLite\\Settings", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree));
                }
                else
                {
                    // When policy settings exist, the policy configuration is given first in the
                    // chain and the local settings key second.
                    config = new ChainedConfiguration(
                        new RegistryConfiguration(policyKey),
                        new RegistryConfiguration(Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Melvator Software\\AuthLite\\Settings", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree)));
                }

                DataStore.ActiveDirectory.ActiveDirectoryDataStore ad = new DataStore.ActiveDirectory.ActiveDirectoryDataStore();
                // The Active Directory store is configured before it is published in Store, so
                // provider calls only ever see a configured store.
                ad.Configure(config);
                this.Store = ad;
            }
            else
            {
                // On other machines the store node is named after the local machine.
                this._domain = Environment.MachineName;
                this.Store = new DataStore.WindowsRegistry.RegistryDataStore();
            }
        }
    }
    #endregion

    /// <summary>
    /// Content reader for Get-Content over a list of values. It keeps one enumerator as its
    /// position, and a null position means the values are exhausted.
    /// </summary>
    public class AuthLiteStringReader : IContentReader
    {
        /// <summary>
        /// The list handed in by the caller. It is not copied, so Close empties the caller's own
        /// list.
        /// </summary>
        protected System.Collections.IList _values;
        /// <summary>
        /// Always already advanced to the element that is read next; null once past the end.
        /// </summary>
        protected System.Collections.IEnumerator _position;

        public AuthLiteStringReader(System.Collections.IList values)
        {
            _values = values;
            _position = _values.GetEnumerator();
            // An empty list starts out already exhausted.
            if (!_position.MoveNext()) _position = null;
        }

        public void Close()
        {
            _values.Clear();
        }

        /// <summary>
        /// Reads up to readCount values from the current position. A count of zero or less reads
        /// everything that remains. Example: with values [a, b, c], Read(2) returns [a, b], then
        /// Read(2) returns [c], then a further read returns an empty list.
        /// </summary>
        public System.Collections.IList Read(long readCount)
        {
            System.Collections.IList items = new System.Collections.ArrayList();

            if (readCount <= 0)
            {
                while (_position != null)
                {
                    items.Add(_position.Current);
                    if (!_position.MoveNext()) _position = null;
                }
            }

            // After a read-all the position is null, so this loop adds nothing; when readCount is
            // positive it stops early once the values run out.
            for (long i = 0; i < readCount; i++)
            {
                if (_position != null)
                {
                    items.Add(_position.Current);
                    if (!_position.MoveNext()) _position = null;
                }
            }

            return items;
        }

        /// <summary>
        /// Moves the position by counting elements from the start. Example with three values:
        /// Seek(1, Begin) restarts at a and advances once to b, so the next Read(1) returns [b].
        /// </summary>
        public void Seek(long offset, System.IO.SeekOrigin origin)
        {
            switch (origin)
            {
                case System.IO.SeekOrigin.Begin:
                    _position = _values.GetEnumerator();
                    if (!_position.MoveNext()) _position = null;

                    this.Seek(offset, System.IO.SeekOrigin.Current);
                    break;
                case System.IO.SeekOrigin.Current:
                    while (_position != null)
                    {
                        // The offset is checked before it is decremented, so an offset of 0 leaves
                        // the position where it is. An offset of 3 from a steps to b, then c, then
                        // off the end, which sets the position to null.
                        if (offset-- <= 0) break;
                        if (!_position.MoveNext()) _position = null;
                    }
                    break;
                case System.IO.SeekOrigin.End:
                    // Counts back from the end. Example with three values: Seek(1, End) becomes
                    // Seek(2, Begin), which lands on c. Seek(0, End) becomes Seek(3, Begin), which
                    // leaves nothing to read.
                    offset = _values.Count - offset;
                    this.Seek(offset, System.IO.SeekOrigin.Begin);
                    break;
            }
        }

        public void Dispose()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
        
    /// <summary>
    /// With ProviderCapabilities.Filter the provider applies -Filter itself, through NameIncluded
    /// in the listing code.
    /// </summary>
    [CmdletProvider("AuthLite", ProviderCapabilities.Filter)]
    public class AuthLiteProvider : NavigationCmdletProvider, IPropertyCmdletProvider, IContentCmdletProvider
    {
        #region DriveCmdletProvider implementation
        protected override ProviderInfo Start(ProviderInfo providerInfo)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return providerInfo;
        }

        protected override object StartDynamicParameters()
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void Stop()
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return;
        }

        /// <summary>
        /// Every new drive gets its store chosen here, and the other members reach it by casting
        /// PSDriveInfo to AuthLiteDriveInfo.
        /// </summary>
        protected override PSDriveInfo NewDrive(PSDriveInfo drive)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return new AuthLiteDriveInfo(drive);
        }

        protected override object NewDriveDynamicParameters()
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override PSDriveInfo RemoveDrive(PSDriveInfo drive)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return drive;
        }

        protected override Collection<PSDriveInfo> InitializeDefaultDrives()
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            Collection<PSDriveInfo> drives = new Collection<PSDriveInfo>();
            // The single default drive, AUTHLITE, rooted at AUTHLITE:\. Its creation passes
            // through NewDrive, which gives it a store.
            PSDriveInfo info = new PSDriveInfo("AUTHLITE", base.ProviderInfo, "AUTHLITE:\\", "AuthLite databases", null);
            drives.Add(info);

            return drives;
        }
        #endregion

        #region NavigationCmdletProvider implementation
        protected override bool IsValidPath(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return true;
        }

        protected override bool ItemExists(string path)
        {
            // A path counts as existing if it names an item. Otherwise its last segment is tried
            // as a property of the parent item, so a path such as a setting's path followed by
            // \Value also exists.
            bool ret = (null != GetItemHelper(path, ReturnItem));

            if (!ret)
            {
                Collection<string> pickList = new Collection<string>();
                pickList.Add(GetChildName(path));
                ret = (null != GetPropertyHelper(GetParentPath(path, "AUTHLITE:"), pickList, ReturnProperty));
            }

            return ret;
        }

        protected override object ItemExistsDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void GetItem(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            GetItemHelper(path, WriteItem);
        }

        /// <summary>
        /// Returns null, so a listing built with this callback holds only nulls; the items reach
        /// the pipeline through WriteItemObject instead.
        /// </summary>
        protected object WriteItem(object i, string path, bool isContainer)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            WriteItemObject(i, path, isContainer);
            return null;
        }

        /// <summary>
        /// Hands the resolved object back to the caller of GetItemHelper. ItemExists and
        /// GetPropertyHelper use it to test for an item or to read one.
        /// </summary>
        protected object ReturnItem(object i, string path, bool isContainer)
        {
            WriteVerbose(String.Format("{0}: i: [{1}] path [{2}] isContainer [{3}]", MethodInfo.GetCurrentMethod().Name, i, path, isContainer));
            return i;
        }

        /// <summary>
        /// Lets one walk over the tree serve three ends: writing the items, returning them, or
        /// writing only their names.
        /// </summary>
        protected delegate object ItemOperation(object i, string path, bool isContainer); 
        /// <summary>
        /// Resolves a path to a single object using only its last two segments. The checks run in
        /// order: root, store node, table name, then a record chosen by its parent table. Returns
        /// whatever op returns, or null when nothing matches.
        /// </summary>
        protected object GetItemHelper(string path, ItemOperation op)
        {
            this.WriteVerbose(string.Format("GetItemHelper {0} {1}", path, op.Method));
            string item = GetChildName(path);

            // A child name of exactly AUTHLITE: marks the drive root.
            if (item == "AUTHLITE:")
            {
                AuthLiteItemInfo info = new AuthLiteItemInfo();
                info.Type = AuthLiteItemType.Root;
                info.Path = path;
                info.Domain = "AUTHLITE:";

                return op(info, info.Path, true);
            }

            // The parent segment decides which table a record name is looked up in.
            string parent = GetChildName(GetParentPath(path, "AUTHLITE:"));
            // The store node matches the drive's domain name without regard to case.
            if (item.ToUpper() == (this.PSDriveInfo as AuthLiteDriveInfo).Domain.ToUpper())
            {
                AuthLiteItemInfo info = new AuthLiteItemInfo();
                info.Type = AuthLiteItemType.DataStore;
                info.Domain = item;
                info.Path = path;

                return op(info, info.Path, true);
            }
            else if (item.ToUpper() == "KEYS" || item.ToUpper() == "HASHES" || item.ToUpper() == "SETTINGS")
            {                
                AuthLiteItemInfo info = new AuthLiteItemInfo();
                info.Type = AuthLiteItemType.Table;
                info.Domain = item;
                info.Path = path;
                return op(info, info.Path, true);
            }
            else if (parent.ToUpper() == "KEYS")
            {
                // The record name under Keys is the key id that the listing puts in the path. It
                // is fetched with all fields so that property reads can see every value.
                DataStore.AuthLiteKey key = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveAuthLiteKey(item, DataStore.AuthLiteKey.Fields.All);
                return op(key, path, false);
            }
            else if (parent.ToUpper() == "HASHES")
            {
                // A hash record name has the form domain+username, as listed. The store call takes
                // username first, then domain. Names without exactly one '+' match nothing and
                // return null.
                string[] hashKeys = item.Split('+');
                if (hashKeys.Length == 2)
                {
                    // Example: the name DOM+alice splits into [DOM, alice], and the call becomes
                    // RetrieveHash("alice", "DOM").
                    DataStore.AuthLiteHash hash = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveHash(hashKeys[1], hashKeys[0]);
                    return op(hash, path, false);
                }
            }
            else if (parent.ToUpper() == "SETTINGS")
            {
                DataStore.AuthLiteSetting setting = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveSetting(item);
                return op(setting, path, false);
            }

            // Reached for unknown names, for records under any other parent, and for hash names
            // that do not split into exactly two parts.
            return null;
        }

        protected override object GetItemDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void SetItem(string path, object value)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object SetItemDynamicParameters(string path, object value)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void ClearItem(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object ClearItemDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void InvokeDefaultAction(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object InvokeDefaultActionDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void GetChildItems(string path, bool recurse)
        {
            WriteVerbose(String.Format("{0}: path [{1}] recurse [{2}]", MethodInfo.GetCurrentMethod().Name, path, recurse));

            GetChildItemsHelper(path, recurse, false, WriteItem);
        }

        /// <summary>
        /// Decides whether a name passes -Filter. A filter with wildcard characters must match the
        /// whole name: a* matches alice but not DOM\alice. A plain filter is a substring test that
        /// ignores case, so ali matches DOM\alice. An empty or missing filter lets every name
        /// through.
        /// </summary>
        protected bool NameIncluded(string name)
        {
            WriteVerbose(String.Format("{0} path [{1}]", MethodInfo.GetCurrentMethod().Name, name));

            if (Filter != null && Filter != "")
            {
                if (System.Management.Automation.WildcardPattern.ContainsWildcardCharacters(Filter))
                {
                    System.Management.Automation.WildcardPattern pattern = new System.Management.Automation.WildcardPattern(this.Filter);
                    if (pattern.IsMatch(name))
                    {
                        WriteVerbose("yes.");
                        return true;
                    }
                }
                else if (name.ToLower().IndexOf(this.Filter.ToLower()) != -1)
                {
                    this.WriteVerbose("yes.");
                    return true;
                }

                this.WriteVerbose("no.");
                return false;
            }
            else
            {
                this.WriteVerbose("yes.");
                return true;
            }
        }

        /// <summary>
        /// Lists the children of a path, passing each one through op, and collects what op returns.
        /// With recurse set it descends from the root to the store node and from there into all
        /// three tables. Records are never listed for any other path.
        /// </summary>
        protected System.Collections.IList GetChildItemsHelper(string path, bool recurse, bool returnAllContainers, ItemOperation op)
        {            
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
            WriteVerbose(string.Format("GCIH {0} {1} {2}", path, recurse, op.Method));

            System.Collections.ArrayList ret = new System.Collections.ArrayList();
            string item = GetChildName(path);
            if (item == "AUTHLITE:")
            {
                AuthLiteItemInfo dataStore = new AuthLiteItemInfo();
                dataStore.Type = AuthLiteItemType.DataStore;
                dataStore.Domain = (this.PSDriveInfo as AuthLiteDriveInfo).Domain;
                // The store node's path is the given path with a backslash and the domain name
                // added, which is the same name GetItemHelper matches.
                dataStore.Path = path + "\\" + (this.PSDriveInfo as AuthLiteDriveInfo).Domain;
                ret.Add(op(dataStore, dataStore.Path, true));
                if (recurse)
                    ret.AddRange(GetChildItemsHelper(dataStore.Path, true, returnAllContainers, op));
            }
            else if (item.ToUpper() == (this.PSDriveInfo as AuthLiteDriveInfo).Domain.ToUpper())
            {
                AuthLiteItemInfo keys = new AuthLiteItemInfo();
                keys.Type = AuthLiteItemType.Table;
                keys.Domain = "Keys";
                keys.Path = path + "\\Keys";
                ret.Add(op(keys, keys.Path, true));

                AuthLiteItemInfo hashes = new AuthLiteItemInfo();
                hashes.Type = AuthLiteItemType.Table;
                hashes.Domain = "Hashes";
                hashes.Path = path + "\\Hashes";
                ret.Add(op(hashes, hashes.Path, true));

                AuthLiteItemInfo settings = new AuthLiteItemInfo();
                settings.Type = AuthLiteItemType.Table;
                settings.Domain = "Settings";
                settings.Path = path + "\\Settings";
                ret.Add(op(settings, settings.Path, true));

                if (recurse)
                {
                    ret.AddRange(GetChildItemsHelper(keys.Path, true, returnAllContainers, op));
                    ret.AddRange(GetChildItemsHelper(hashes.Path, true, returnAllContainers, op));
                    ret.AddRange(GetChildItemsHelper(settings.Path, true, returnAllContainers, op));
                }
            }
            else if (item.ToUpper() == "KEYS")
            {
                // The OTP parameter is only defined for Keys paths (see
                // GetChildItemsDynamicParameters). When it is set, only the single key derived
                // from it is listed.
                RuntimeDefinedParameterDictionary dp = base.DynamicParameters as RuntimeDefinedParameterDictionary;
                if (dp != null && dp["OTP"] != null && dp["OTP"].IsSet)
                {
                    // Any exception inside these steps leaves the result without that key: an OTP
                    // shorter than 32 characters, for example, makes Substring throw.
                    try
                    {
                        // Only the first 32 characters are decoded. The key id is computed from
                        // the decoded bytes and then used both to fetch the record and as its path
                        // segment.
                        string strOtp = (dp["OTP"].Value as string).Substring(0, 32);
                        byte[] otp = YubiAuth.ModHex.Decode(strOtp);
                        string id = Melvator.Security.CryptoUtil.ComputeMd5HashString(otp);
                        DataStore.AuthLiteKey keyEntry = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveAuthLiteKey(id, DataStore.AuthLiteKey.Fields.PublicId | DataStore.AuthLiteKey.Fields.Domain | DataStore.AuthLiteKey.Fields.Username);
                        string kpath = path + "\\" + id;
                        if (NameIncluded(keyEntry.PublicId) || NameIncluded(keyEntry.Domain + "\\" + keyEntry.Username))
                        {
                            ret.Add(op(keyEntry, kpath, false));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    System.Collections.Generic.IList<string> keyItems = (this.PSDriveInfo as AuthLiteDriveInfo).Store.ListAuthLiteKeys();
                    foreach (string key in keyItems)
                    {
                        // Only the public id, domain and username are fetched for each listed key;
                        // the full record is read only when a single key is resolved through
                        // GetItemHelper.
                        DataStore.AuthLiteKey keyEntry = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveAuthLiteKey(key, DataStore.AuthLiteKey.Fields.PublicId | DataStore.AuthLiteKey.Fields.Domain | DataStore.AuthLiteKey.Fields.Username);
                        string kpath = path + "\\" + key;
                        if (NameIncluded(keyEntry.PublicId) || NameIncluded(keyEntry.Domain + "\\" + keyEntry.Username))
                        {
                            ret.Add(op(keyEntry, kpath, false));
                        }
                    }
                }                
            }
            else if (item.ToUpper() == "HASHES")
            {
                System.Collections.Generic.IDictionary<string, System.Collections.Generic.IList<string>> hashItems = (this.PSDriveInfo as AuthLiteDriveInfo).Store.ListHashes();
                foreach (string domain in hashItems.Keys)
                {
                    foreach (string username in hashItems[domain])
                    {
                        DataStore.AuthLiteHash hash = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveHash(username, domain);
                        // The record's path segment has the form domain+username, which
                        // GetItemHelper splits again on '+'.
                        string hpath = path + "\\" + domain + "+" + username;
                        if (NameIncluded(hash.Domain + "\\" + hash.Username))
                        {
                            ret.Add(op(hash, hpath, false));
                        }
                    }
                }
            }
            else if (item.ToUpper() == "SETTINGS")
            {
                System.Collections.Generic.IList<string> settingsItems = (this.PSDriveInfo as AuthLiteDriveInfo).Store.ListSettings();
                foreach (string setting in settingsItems)
                {
                    DataStore.AuthLiteSetting settingEntry = (this.PSDriveInfo as AuthLiteDriveInfo).Store.RetrieveSetting(setting);
                    string spath = path + "\\" + setting;
                    // A setting passes the filter by either its name or its value.
                    if (NameIncluded(settingEntry.Name) || NameIncluded(settingEntry.Value))
                    {
                        ret.Add(op(settingEntry, spath, false));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds an optional OTP string parameter, which can also come from the pipeline, for
        /// listings of the Keys table only. Every other path gets no extra parameters.
        /// </summary>
        protected override object GetChildItemsDynamicParameters(string path, bool recurse)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            string item = GetChildName(path);
            if (item.ToUpper() == "KEYS")
            {
                RuntimeDefinedParameterDictionary dp = new RuntimeDefinedParameterDictionary();

                ParameterAttribute pa = new ParameterAttribute();
                pa.ParameterSetName = "Items";
                pa.Mandatory = false;
                pa.ValueFromPipeline = true;

                Collection<Attribute> attribs = new Collection<Attribute>();
                attribs.Add(pa);

                RuntimeDefinedParameter rdp = new RuntimeDefinedParameter("OTP", typeof(String), attribs);

                dp.Add("OTP", rdp); 

                return dp;
            }
            return null;
        }

        //will write ONLY the item name of provided item
        protected object WriteItemName(object i, string path, bool isContainer)
        {
            // The displayed name is chosen by the object's exact type. Objects of any other type
            // get an empty name.
            System.Type type = i.GetType();
            string name = "";
            if (type == typeof(DataStore.AuthLiteSetting))
                name = (i as DataStore.AuthLiteSetting).Name;
            else if (type == typeof(AuthLiteItemInfo))
                name = (i as AuthLiteItemInfo).Domain;
            else if (type == typeof(DataStore.AuthLiteKey))
                name = (i as DataStore.AuthLiteKey).PublicId;
            else if (type == typeof(DataStore.AuthLiteHash))
                name = (i as DataStore.AuthLiteHash).Domain + "+" + (i as DataStore.AuthLiteHash).Username;

            WriteItemObject(name, path, isContainer);
            return null;
        }

        protected override void GetChildNames(string path, ReturnContainers returnAllContainers)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            // Lists one level only and writes names instead of objects.
            GetChildItemsHelper(path, false, true, WriteItemName);
        }

        protected override object GetChildNamesDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void RenameItem(string path, string newName)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object RenameItemDynamicParameters(string path, string newName)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void NewItem(string path, string type, object newItemValue)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object NewItemDynamicParameters(string path, string type, object newItemValue)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override void RemoveItem(string path, bool recurse)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object RemoveItemDynamicParameters(string path, bool recurse)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        /// <summary>
        /// A path is a container when its last segment is the root, a table name or the store's
        /// domain (all compared without case). Every other path is a record, a leaf.
        /// </summary>
        protected override bool HasChildItems(string path)
        {
            WriteVerbose(String.Format("{0}: path [{1}]", MethodInfo.GetCurrentMethod().Name, path));

            string name = GetChildName(path);
            if (name.ToUpper() == "AUTHLITE:" ||
                name.ToUpper() == "KEYS" ||
                name.ToUpper()  == "HASHES" ||
                name.ToUpper() == "SETTINGS" ||
                name.ToUpper() == (this.PSDriveInfo as AuthLiteDriveInfo).Domain.ToUpper())
            {
                WriteVerbose("returning true");
                return true;
            }

            return false;
        }

        protected override void CopyItem(string path, string copyPath, bool recurse)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object CopyItemDynamicParameters(string path, string destination, bool recurse)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        protected override string MakePath(string parent, string child)
        {
            WriteVerbose(String.Format("{0}: parent [{1}] child [{2}]", MethodInfo.GetCurrentMethod().Name, parent, child));

            return base.MakePath(parent, child);
        }

        /// <summary>
        /// GetItemHelper, ItemExists and GetContentReader all split paths through this method and
        /// GetChildName. Each wraps the base behaviour and adds verbose output.
        /// </summary>
        protected override string GetParentPath(string path, string root)
        {
            WriteVerbose(String.Format("{0}: path [{1}] root [{2}]", MethodInfo.GetCurrentMethod().Name, path, root));

            string parentPath = base.GetParentPath(path, root);
            WriteVerbose(parentPath);

            return parentPath;
        }

        protected override string GetChildName(string path)
        {
            WriteVerbose(String.Format("{0}: path [{1}]", MethodInfo.GetCurrentMethod().Name, path));

            string ret = base.GetChildName(path);

            WriteVerbose(ret);
            
            return ret;
        }

        protected override bool IsItemContainer(string path)
        {
            WriteVerbose(String.Format("{0}: path [{1}]", MethodInfo.GetCurrentMethod().Name, path));

            return HasChildItems(path);
        }

        protected override void MoveItem(string path, string destination)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        protected override object MoveItemDynamicParameters(string path, string destination)
        {
            return null;
        }

        protected override string NormalizeRelativePath(string path, string basePath)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return base.NormalizeRelativePath(path, basePath);
        }
        #endregion

        #region IContentCmdletProvider implementation
        /// <summary>
        /// Treats the last path segment as a property name on the parent item. The reader receives
        /// the list that ReturnProperty builds, which holds one value for each property that
        /// resolves.
        /// </summary>
        public IContentReader GetContentReader(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            string item = GetChildName(path);
            string parentPath = GetParentPath(path, "AUTHLITE:");
            Collection<string> pickList = new Collection<string>();
            pickList.Add(item);
            System.Collections.IList val = GetPropertyHelper(parentPath, pickList, ReturnProperty);

            return new AuthLiteStringReader(val);
        }

        public object GetContentReaderDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        public IContentWriter GetContentWriter(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        public object GetContentWriterDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        public void ClearContent(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        public object ClearContentDynamicParameters(string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;        
        }
        #endregion

        #region IPropertyCmdletProvider implementation
        /// <summary>
        /// Writes each requested property (or, with an empty pick list, all of them) as a note
        /// property on the pipeline.
        /// </summary>
        public void GetProperty(string path, Collection<string> providerSpecificPickList)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
            GetPropertyHelper(path, providerSpecificPickList, WriteProperty);
        }

        protected System.Collections.IList WriteProperty(string name, string value, string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            // Returns null, so GetPropertyHelper collects nothing while writing.
            PSNoteProperty p = new PSNoteProperty(name, value);
            WritePropertyObject(p, path);
            return null;
        }

        protected System.Collections.IList ReturnProperty(string name, string value, string path)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            System.Collections.ArrayList ret = new System.Collections.ArrayList();
            // Wraps the single value in a list, so the helper can concatenate the results of
            // several names.
            ret.Add(value);
            return ret;
        }

        protected delegate System.Collections.IList PropertyOperation(string name, string value, string path);
        /// <summary>
        /// With an empty pick list, every public field and property of the item is passed to op as
        /// its invariant text. With names given, each name that resolves is processed; null when
        /// none does.
        /// </summary>
        protected System.Collections.IList GetPropertyHelper(string path, Collection<string> providerSpecificPickList, PropertyOperation op)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            // Only paths that GetItemHelper resolves have properties. Any other path gives null,
            // with no error written.
            object item = GetItemHelper(path, ReturnItem);

            if (item != null)
            {
                System.Type type = item.GetType();
                if (providerSpecificPickList.Count == 0)
                {
                    System.Collections.ArrayList ret = new System.Collections.ArrayList();

                    // Fields are processed before properties, so output lists the fields first.
                    foreach (FieldInfo fi in type.GetFields())
                    {
                        System.Collections.IList values = op(fi.Name, PropertyText(fi.GetValue(item)), path);
                        if (values != null) ret.AddRange(values);
                    }

                    foreach (PropertyInfo pi in type.GetProperties())
                    {
                        // An indexer (AuthLiteKey's) has no value without an index.
                        if (pi.GetIndexParameters().Length > 0) continue;
                        System.Collections.IList values = op(pi.Name, PropertyText(pi.GetValue(item, null)), path);
                        if (values != null) ret.AddRange(values);
                    }

                    return ret;
                }
                else
                {
                    System.Collections.ArrayList ret = null;
                    foreach (string s in providerSpecificPickList)
                    {
                        // Either lookup can return null. A name may match a field, a property, or
                        // neither.
                        FieldInfo fi = type.GetField(s);
                        PropertyInfo pi = type.GetProperty(s);
                        System.Collections.IList values;
                        try
                        {
                            // An unknown name leaves fi null, so the call throws and the property
                            // is tried next. If both lookups fail, an error record is written when
                            // writing properties (ItemExists and Get-Content only read the result),
                            // and the loop moves on to the next name.
                            values = op(s,
                                PropertyText(fi.GetValue(item)),
                                path);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                values = op(s,
                                    PropertyText(pi.GetValue(item, null)),
                                    path);
                            }
                            catch (Exception e)
                            {
                                //fieldinfo and propertyinfo are null
                                if (op == WriteProperty)
                                    WriteError(new ErrorRecord(new Exception(s + " not found"), e.Message, ErrorCategory.InvalidArgument, item));
                                continue;
                            }
                        }
                        // The list is created once the first name resolves, even if op returned
                        // nothing for it. Writing properties therefore returns an empty list
                        // rather than null when at least one name is found.
                        if (ret == null) ret = new System.Collections.ArrayList();
                        if (values != null) ret.AddRange(values);
                    }
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a value independently of the current culture: a double 1.5 always becomes
        /// "1.5", and an enum value such as AuthLiteItemType.Root becomes "Root". Null stays null.
        /// </summary>
        private static string PropertyText(object value)
        {
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public object GetPropertyDynamicParameters(string path, System.Collections.ObjectModel.Collection<string> providerSpecificPickList)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        public void SetProperty(string path, System.Management.Automation.PSObject propertyValue)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        public object SetPropertyDynamicParameters(string path, System.Management.Automation.PSObject propertyValue)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }

        public void ClearProperty(string path, System.Collections.ObjectModel.Collection<string> propertyToClear)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);
        }

        public object ClearPropertyDynamicParameters(string path, System.Collections.ObjectModel.Collection<string> propertyToClear)
        {
            WriteVerbose(MethodInfo.GetCurrentMethod().Name);

            return null;
        }
        #endregion
    }
}
