// Stand-in for PowerShell, the host of the AUTHLITE: provider (PowerShell does not run under Mono). It does
// PowerShell's part and no more: loads the providers a snap-in names, makes their default drives
// (InitializeDefaultDrives, then NewDrive), runs one cmdlet on a drive path given on the command line and
// prints each object the provider writes.
//   AuthLiteHost.exe Get-ChildItem|Get-Item|Get-ItemProperty|Get-Content|Test-Path <DRIVE:\path> [options]
//   Get-ChildItem: -Recurse -Filter f -Name, and the provider's dynamic parameters (-OTP o); Get-ItemProperty: -Name p[,p]
//   -Verbose prints the provider's verbose messages. The snap-in is Melvator.AuthLite.PowerShell.dll beside the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace AuthLiteHost
{
    /// <summary>
    /// Loads every provider named by the snap-in assembly and keeps each default drive with the
    /// provider that made it. Run then handles one command line: it binds the parameters, maps the
    /// drive path to a provider path and points the provider's item, property, error and verbose
    /// writers at the console. It then calls the provider method for the cmdlet and returns 1 when
    /// any error was written.
    /// </summary>
    public class Program
    {
        readonly Dictionary<string, PSDriveInfo> _drives = new Dictionary<string, PSDriveInfo>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<PSDriveInfo, NavigationCmdletProvider> _providers = new Dictionary<PSDriveInfo, NavigationCmdletProvider>();
        TextWriter _out, _err;
        int _errors;

        public static int Main(string[] args)
        {
            return new Program(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melvator.AuthLite.PowerShell.dll")).Run(args, Console.Out, Console.Error);
        }

        /// <summary>Adds the snap-in in the given assembly: starts each provider it names and makes its default drives.</summary>
        public Program(string snapInAssembly)
        {
            foreach (Type type in Assembly.LoadFrom(snapInAssembly).GetTypes())
            {
                if (!typeof(CustomPSSnapIn).IsAssignableFrom(type) || type.IsAbstract) continue;
                foreach (ProviderConfigurationEntry entry in ((CustomPSSnapIn)Activator.CreateInstance(type)).Providers)
                {
                    CmdletProviderAttribute attr = (CmdletProviderAttribute)Attribute.GetCustomAttribute(entry.ImplementingType, typeof(CmdletProviderAttribute));
                    NavigationCmdletProvider provider = (NavigationCmdletProvider)Activator.CreateInstance(entry.ImplementingType);
                    provider.ProviderInfo = provider.Start(new ProviderInfo(attr.ProviderName, attr.ProviderCapabilities));
                    foreach (PSDriveInfo drive in provider.InitializeDefaultDrives())
                    {
                        PSDriveInfo made = provider.NewDrive(drive);
                        _drives[made.Name] = made;
                        _providers[made] = provider;
                    }
                }
            }
        }

        /// <summary>The drive of that name (as PowerShell's Get-PSDrive), or null.</summary>
        public PSDriveInfo GetDrive(string name)
        {
            PSDriveInfo drive;
            return _drives.TryGetValue(name, out drive) ? drive : null;
        }

        /// <summary>Runs one cmdlet; returns 1 when an error was written, else 0.</summary>
        public int Run(string[] args, TextWriter output, TextWriter error)
        {
            _out = output;
            _err = error;
            _errors = 0;
            string cmdlet = args.Length > 0 ? args[0] : "";
            try
            {
                Invoke(cmdlet, args);
            }
            catch (Exception e)
            {
                WriteError(cmdlet, (e is TargetInvocationException ? e.InnerException : e).Message, null, null);
            }
            return _errors > 0 ? 1 : 0;
        }

        void Invoke(string cmdlet, string[] args)
        {
            // Parameter binding: one positional path, switches and named values.
            string path = null;
            bool childItem = cmdlet.Equals("Get-ChildItem", StringComparison.OrdinalIgnoreCase);
            var switches = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Verbose" };
            if (childItem) switches.UnionWith(new[] { "Recurse", "Name" });
            var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Parameter names must be given in full here, whereas PowerShell also binds any
            // unambiguous prefix such as -Rec for -Recurse.
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-")) path = args[i];
                else if (switches.Contains(args[i].Substring(1))) named[args[i].Substring(1)] = "";
                else if (i + 1 < args.Length) named[args[i].Substring(1)] = args[++i];
                else throw new ArgumentException("Missing an argument for parameter '" + args[i].Substring(1) + "'.");
            }
            if (path == null) throw new ArgumentException("Usage: AuthLiteHost <cmdlet> <DRIVE:\\path> [options]");

            // Path resolution: the drive named before ':' gives the provider, which sees its root joined to the rest.
            int colon = path.IndexOf(':');
            PSDriveInfo drive = colon > 0 ? GetDrive(path.Substring(0, colon)) : null;
            // Only DRIVE:path is resolved, whereas PowerShell also accepts relative paths from the
            // current location and provider-qualified paths, which here fail as a missing drive.
            if (drive == null) throw new ArgumentException("Cannot find drive. A drive with the name '" + (colon > 0 ? path.Substring(0, colon) : path) + "' does not exist.");
            NavigationCmdletProvider provider = _providers[drive];
            string rest = path.Substring(colon + 1).Trim('\\', '/');
            string providerPath = rest.Length == 0 ? drive.Root.TrimEnd('\\') : provider.MakePath(drive.Root, rest);

            provider.PSDriveInfo = drive;
            provider.VerboseWriter = named.Remove("Verbose") ? (Action<string>)(t => _err.WriteLine("VERBOSE: " + t)) : null;
            provider.ErrorWriter = r => WriteError(cmdlet, r.Exception.Message, r.Category.ToString(), r.FullyQualifiedErrorId);
            provider.ItemWriter = (item, p, isContainer) => WriteObject(provider, item, p, isContainer);
            var properties = new List<PSNoteProperty>();
            provider.PropertyWriter = (property, p) => properties.Add((PSNoteProperty)property);

            string filter = null, name;
            bool recurse = childItem && named.Remove("Recurse");
            bool names = childItem && named.Remove("Name");
            if (childItem && named.TryGetValue("Filter", out filter))
            {
                named.Remove("Filter");
                if ((provider.ProviderInfo.Capabilities & ProviderCapabilities.Filter) == 0)
                    throw new NotSupportedException("Cannot call method. The provider does not support the use of filters.");
            }
            provider.Filter = filter;
            if (named.TryGetValue("Name", out name) && cmdlet.Equals("Get-ItemProperty", StringComparison.OrdinalIgnoreCase))
                named.Remove("Name");
            RuntimeDefinedParameterDictionary dynamic = childItem
                ? (names ? provider.GetChildNamesDynamicParameters(providerPath) : provider.GetChildItemsDynamicParameters(providerPath, recurse)) as RuntimeDefinedParameterDictionary
                : null;
            foreach (KeyValuePair<string, string> option in named)
            {
                RuntimeDefinedParameter parameter;
                if (dynamic == null || !dynamic.TryGetValue(option.Key, out parameter))
                    throw new ArgumentException("A parameter cannot be found that matches parameter name '" + option.Key + "'.");
                parameter.Value = Convert.ChangeType(option.Value, parameter.ParameterType);
            }
            provider.DynamicParameters = dynamic;

            if (cmdlet.Equals("Test-Path", StringComparison.OrdinalIgnoreCase))
            {
                _out.WriteLine(provider.ItemExists(providerPath) ? "True" : "False");
                return;
            }
            if (!provider.ItemExists(providerPath))
                throw new ArgumentException("Cannot find path '" + path + "' because it does not exist.");
            switch (cmdlet.ToLowerInvariant())
            {
                case "get-item":
                    provider.GetItem(providerPath);
                    break;
                case "get-childitem":
                    if (names) ChildNames(provider, providerPath, recurse);
                    else provider.GetChildItems(providerPath, recurse);
                    break;
                case "get-itemproperty":
                    Collection<string> pickList = new Collection<string>(name == null ? new string[0] : name.Split(','));
                    ((IPropertyCmdletProvider)provider).GetProperty(providerPath, pickList);
                    if (properties.Count > 0)
                    {
                        var members = new List<KeyValuePair<string, object>>();
                        // Only PSPath is added, whereas PowerShell's Get-ItemProperty also adds
                        // PSParentPath, PSChildName, PSDrive and PSProvider.
                        members.Add(new KeyValuePair<string, object>("PSPath", provider.ProviderInfo.Name + "::" + providerPath));
                        foreach (PSNoteProperty p in properties) members.Add(new KeyValuePair<string, object>(p.Name, p.Value));
                        WriteList(members);
                    }
                    break;
                case "get-content":
                    IContentReader reader = ((IContentCmdletProvider)provider).GetContentReader(providerPath);
                    for (IList block = reader.Read(1); block.Count > 0; block = reader.Read(1))
                        foreach (object line in block) _out.WriteLine(line);
                    reader.Close();
                    break;
                default:
                    throw new ArgumentException("The term '" + cmdlet + "' is not recognized as the name of a cmdlet.");
            }
        }

        /// <summary>Get-ChildItem -Name: the provider names one level; with -Recurse the host descends into each container written.</summary>
        void ChildNames(NavigationCmdletProvider provider, string path, bool recurse)
        {
            var containers = new List<string>();
            provider.ItemWriter = (item, p, isContainer) => { WriteObject(provider, item, p, isContainer); if (isContainer) containers.Add(p); };
            provider.GetChildNames(path, ReturnContainers.ReturnMatchingContainers);
            if (recurse) foreach (string container in containers) ChildNames(provider, container, true);
        }

        /// <summary>Prints a string as it is and any other object as a list of PSPath, PSIsContainer and its public fields and properties.</summary>
        void WriteObject(NavigationCmdletProvider provider, object item, string path, bool isContainer)
        {
            if (item is string || item == null)
            {
                _out.WriteLine(item);
                return;
            }
            var members = new List<KeyValuePair<string, object>>();
            // Only PSPath and PSIsContainer are added, whereas PowerShell also adds PSParentPath,
            // PSChildName, PSDrive and PSProvider to each item.
            members.Add(new KeyValuePair<string, object>("PSPath", provider.ProviderInfo.Name + "::" + path));
            members.Add(new KeyValuePair<string, object>("PSIsContainer", isContainer));
            foreach (FieldInfo f in item.GetType().GetFields())
                members.Add(new KeyValuePair<string, object>(f.Name, f.GetValue(item)));
            foreach (PropertyInfo p in item.GetType().GetProperties())
                if (p.CanRead && p.GetIndexParameters().Length == 0)
                    members.Add(new KeyValuePair<string, object>(p.Name, p.GetValue(item, null)));
            // Every object prints as a list, whereas PowerShell picks a table or a list from its
            // format data and the number of properties.
            WriteList(members);
        }

        void WriteList(List<KeyValuePair<string, object>> members)
        {
            int width = 0;
            foreach (KeyValuePair<string, object> m in members) width = Math.Max(width, m.Key.Length);
            foreach (KeyValuePair<string, object> m in members) _out.WriteLine(m.Key.PadRight(width) + " : " + m.Value);
            _out.WriteLine();
        }

        void WriteError(string cmdlet, string message, string category, string errorId)
        {
            _errors++;
            _err.WriteLine(cmdlet + " : " + message);
            if (category != null) _err.WriteLine("    + CategoryInfo          : " + category);
            if (errorId != null) _err.WriteLine("    + FullyQualifiedErrorId : " + errorId);
        }
    }
}
