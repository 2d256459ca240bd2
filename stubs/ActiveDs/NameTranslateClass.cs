// Stand-in for ADSI's NameTranslate COM object (ActiveDs interop), which has no directory to ask here:
// it translates a distinguished name (type 1) to the NT4 "DOMAIN\" form (type 3), the domain being the
// upper-cased first DC= component of the name.
using System;

namespace ActiveDs
{
    public class NameTranslateClass
    {
        const int ADS_NAME_TYPE_1779 = 1;
        const int ADS_NAME_TYPE_NT4 = 3;

        string _dn;

        /// <summary>Binds the translator; without a directory there is nothing to bind to.</summary>
        public void Init(int lnSetType, string bstrADsPath)
        {
        }

        /// <summary>Sets the name to translate; only a distinguished name is understood.</summary>
        public void Set(int lnSetType, string bstrADsPath)
        {
            if (lnSetType != ADS_NAME_TYPE_1779)
                throw new NotSupportedException("Name type " + lnSetType);
            _dn = bstrADsPath;
        }

        /// <summary>Returns the set name in the NT4 form "DOMAIN\".</summary>
        public string Get(int lnFormatType)
        {
            if (lnFormatType != ADS_NAME_TYPE_NT4)
                throw new NotSupportedException("Name type " + lnFormatType);
            foreach (string rdn in _dn.Split(','))
            {
                string part = rdn.Trim();
                if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    return part.Substring(3).ToUpperInvariant() + "\\";
            }
            throw new ArgumentException("Not a domain name: " + _dn);
        }
    }
}
