// Stand-in for PowerShell's engine types that the AUTHLITE: provider and its snap-in use (System.Management.Automation
// and .Runspaces): drives, provider info, dynamic parameters, wildcards, note properties, error records, the snap-in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration.Install;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    public class ProviderInfo
    {
        public ProviderInfo(string name, ProviderCapabilities capabilities)
        {
            Name = name;
            Capabilities = capabilities;
        }

        public string Name { get; private set; }
        public ProviderCapabilities Capabilities { get; private set; }
    }

    public sealed class PSCredential
    {
    }

    public class PSDriveInfo
    {
        /// <summary>
        /// The credential argument is dropped and there is no Credential property in this stub,
        /// unlike PowerShell, whose PSDriveInfo keeps the credential it is given.
        /// </summary>
        public PSDriveInfo(string name, ProviderInfo provider, string root, string description, PSCredential credential)
        {
            Name = name;
            Provider = provider;
            Root = root;
            Description = description;
        }

        /// <summary>Copies a drive, so that a provider can return its own drive type from NewDrive.</summary>
        protected PSDriveInfo(PSDriveInfo driveInfo)
            : this(driveInfo.Name, driveInfo.Provider, driveInfo.Root, driveInfo.Description, null)
        {
        }

        public string Name { get; private set; }
        public ProviderInfo Provider { get; private set; }
        public string Root { get; private set; }
        public string Description { get; private set; }
    }

    public enum ReturnContainers { ReturnMatchingContainers }

    /// <summary>
    /// Only InvalidArgument is defined here, while PowerShell's ErrorCategory has many more
    /// categories.
    /// </summary>
    public enum ErrorCategory { InvalidArgument }

    public class ErrorRecord
    {
        /// <summary>
        /// The target object is ignored in this stub, unlike PowerShell, where ErrorRecord keeps it
        /// as TargetObject.
        /// </summary>
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            Category = errorCategory;
        }

        public Exception Exception { get; private set; }
        public string FullyQualifiedErrorId { get; private set; }
        public ErrorCategory Category { get; private set; }
    }

    public class PSObject
    {
    }

    public class PSNoteProperty
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public string ParameterSetName { get; set; }
        public bool Mandatory { get; set; }
        public bool ValueFromPipeline { get; set; }
    }

    /// <summary>A parameter a provider adds to a cmdlet; the engine sets Value (and so IsSet) when it is given.</summary>
    public class RuntimeDefinedParameter
    {
        object _value;

        /// <summary>
        /// The name and attributes are ignored here, unlike PowerShell, whose
        /// RuntimeDefinedParameter keeps them as Name and Attributes.
        /// </summary>
        public RuntimeDefinedParameter(string name, Type parameterType, Collection<Attribute> attributes)
        {
            ParameterType = parameterType;
        }

        public Type ParameterType { get; private set; }
        public bool IsSet { get; private set; }

        public object Value
        {
            get { return _value; }
            set { _value = value; IsSet = true; }
        }
    }

    public class RuntimeDefinedParameterDictionary : Dictionary<string, RuntimeDefinedParameter>
    {
        public RuntimeDefinedParameterDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    /// <summary>
    /// A wildcard that must match the whole text: '*' any run of characters, '?' one character, [abc] or [a-c]
    /// one of a set; '`' takes the next character literally. Matching is case-sensitive.
    /// </summary>
    public sealed class WildcardPattern
    {
        readonly Regex _regex;

        public WildcardPattern(string pattern)
        {
            StringBuilder re = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '`' && i + 1 < pattern.Length) re.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '*') re.Append(".*");
                else if (c == '?') re.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i) > i + 1)
                {
                    int end = pattern.IndexOf(']', i);
                    re.Append('[').Append(pattern.Substring(i + 1, end - i - 1).Replace("\\", "\\\\").Replace("^", "\\^")).Append(']');
                    i = end;
                }
                else re.Append(Regex.Escape(c.ToString()));
            }
            _regex = new Regex(re.Append('$').ToString(), RegexOptions.Singleline);
        }

        public bool IsMatch(string input)
        {
            return input != null && _regex.IsMatch(input);
        }

        public static bool ContainsWildcardCharacters(string pattern)
        {
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '`') i++;
                else if (pattern[i] == '*' || pattern[i] == '?' || pattern[i] == '[') return true;
            }
            return false;
        }
    }

    /// <summary>A snap-in installer that names the providers it brings.</summary>
    public abstract class CustomPSSnapIn : Installer
    {
        public abstract string Name { get; }
        public abstract string Vendor { get; }
        public abstract string Description { get; }
        public abstract Collection<ProviderConfigurationEntry> Providers { get; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public sealed class ProviderConfigurationEntry
    {
        /// <summary>
        /// Only the implementing type is kept in this stub, while PowerShell's entry also keeps the
        /// name and the help file name.
        /// </summary>
        public ProviderConfigurationEntry(string name, Type implementingType, string helpFileName)
        {
            ImplementingType = implementingType;
        }

        public Type ImplementingType { get; private set; }
    }
}
