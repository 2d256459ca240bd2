// Stand-in for PowerShell's provider base classes and interfaces (System.Management.Automation.Provider):
// the members the AUTHLITE: provider overrides and calls. The host program (Host/) plays the engine: it sets
// the drive, filter and dynamic parameters, calls the provider and receives what the provider writes.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AuthLiteHost")]

namespace System.Management.Automation.Provider
{
    [Flags]
    public enum ProviderCapabilities { None = 0, Filter = 0x2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletProviderAttribute : Attribute
    {
        public CmdletProviderAttribute(string providerName, ProviderCapabilities providerCapabilities)
        {
            ProviderName = providerName;
            ProviderCapabilities = providerCapabilities;
        }

        public string ProviderName { get; private set; }
        public ProviderCapabilities ProviderCapabilities { get; private set; }
    }

    /// <summary>
    /// Provider state set by the engine for each command, the Write* methods that hand objects to it, and the
    /// drive members.
    /// </summary>
    public abstract class CmdletProvider
    {
        internal Action<object, string, bool> ItemWriter;
        internal Action<object, string> PropertyWriter;
        internal Action<ErrorRecord> ErrorWriter;
        internal Action<string> VerboseWriter;

        protected internal ProviderInfo ProviderInfo { get; internal set; }
        protected internal PSDriveInfo PSDriveInfo { get; internal set; }
        protected internal string Filter { get; internal set; }
        protected internal object DynamicParameters { get; internal set; }

        protected void WriteItemObject(object item, string path, bool isContainer) { ItemWriter(item, path, isContainer); }
        protected void WritePropertyObject(object propertyValue, string path) { PropertyWriter(propertyValue, path); }
        protected void WriteError(ErrorRecord errorRecord) { ErrorWriter(errorRecord); }

        protected void WriteVerbose(string text)
        {
            if (VerboseWriter != null) VerboseWriter(text);
        }

        protected internal abstract ProviderInfo Start(ProviderInfo providerInfo);
        protected internal abstract object StartDynamicParameters();
        protected internal abstract void Stop();
        protected internal abstract PSDriveInfo NewDrive(PSDriveInfo drive);
        protected internal abstract object NewDriveDynamicParameters();
        protected internal abstract PSDriveInfo RemoveDrive(PSDriveInfo drive);
        protected internal abstract Collection<PSDriveInfo> InitializeDefaultDrives();
    }

    /// <summary>
    /// The item, container and navigation members. Paths use '\' (a '/' is read as '\'); the drive root is
    /// the first segment, e.g. AUTHLITE: in AUTHLITE:\HOST\Keys.
    /// </summary>
    public abstract class NavigationCmdletProvider : CmdletProvider
    {
        protected internal abstract bool IsValidPath(string path);
        protected internal abstract bool ItemExists(string path);
        protected internal abstract object ItemExistsDynamicParameters(string path);
        protected internal abstract void GetItem(string path);
        protected internal abstract object GetItemDynamicParameters(string path);
        protected internal abstract void SetItem(string path, object value);
        protected internal abstract object SetItemDynamicParameters(string path, object value);
        protected internal abstract void ClearItem(string path);
        protected internal abstract object ClearItemDynamicParameters(string path);
        protected internal abstract void InvokeDefaultAction(string path);
        protected internal abstract object InvokeDefaultActionDynamicParameters(string path);
        protected internal abstract void GetChildItems(string path, bool recurse);
        protected internal abstract object GetChildItemsDynamicParameters(string path, bool recurse);
        protected internal abstract void GetChildNames(string path, ReturnContainers returnContainers);
        protected internal abstract object GetChildNamesDynamicParameters(string path);
        protected internal abstract void RenameItem(string path, string newName);
        protected internal abstract object RenameItemDynamicParameters(string path, string newName);
        protected internal abstract void NewItem(string path, string itemTypeName, object newItemValue);
        protected internal abstract object NewItemDynamicParameters(string path, string itemTypeName, object newItemValue);
        protected internal abstract void RemoveItem(string path, bool recurse);
        protected internal abstract object RemoveItemDynamicParameters(string path, bool recurse);
        protected internal abstract bool HasChildItems(string path);
        protected internal abstract void CopyItem(string path, string copyPath, bool recurse);
        protected internal abstract object CopyItemDynamicParameters(string path, string destination, bool recurse);
        protected internal abstract bool IsItemContainer(string path);
        protected internal abstract void MoveItem(string path, string destination);
        protected internal abstract object MoveItemDynamicParameters(string path, string destination);

        static string Trimmed(string path)
        {
            return path.Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>Joins parent and child with one '\'.</summary>
        protected internal virtual string MakePath(string parent, string child)
        {
            if (string.IsNullOrEmpty(child)) return parent;
            if (string.IsNullOrEmpty(parent)) return child;
            return Trimmed(parent) + "\\" + child.Replace('/', '\\').TrimStart('\\');
        }

        /// <summary>The path without its last segment; "" for the root itself or a path of one segment.</summary>
        protected internal virtual string GetParentPath(string path, string root)
        {
            path = Trimmed(path);
            if (root != null && string.Equals(path, Trimmed(root), StringComparison.OrdinalIgnoreCase)) return "";
            int last = path.LastIndexOf('\\');
            return last < 0 ? "" : Trimmed(path.Substring(0, last));
        }

        /// <summary>The last segment of the path; the root (AUTHLITE:\) gives itself without the '\'.</summary>
        protected internal virtual string GetChildName(string path)
        {
            path = Trimmed(path);
            return path.Substring(path.LastIndexOf('\\') + 1);
        }

        /// <summary>The path relative to basePath when it lies under it; otherwise the path itself.</summary>
        protected internal virtual string NormalizeRelativePath(string path, string basePath)
        {
            string p = Trimmed(path), b = Trimmed(basePath);
            if (b.Length > 0 && p.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase)) return p.Substring(b.Length + 1);
            return p;
        }
    }

    public interface IPropertyCmdletProvider
    {
        void GetProperty(string path, Collection<string> providerSpecificPickList);
    }

    public interface IContentCmdletProvider
    {
        IContentReader GetContentReader(string path);
    }

    public interface IContentReader
    {
        IList Read(long readCount);
        void Close();
    }

    public interface IContentWriter
    {
    }
}
