/*
 * Holds the object identifiers for AuthLite's directory classes and attributes as string constants
 * built from one root. Classes sit under AUTH_LITE_ROOT + ".42" and attributes under
 * AUTH_LITE_ROOT + ".43", each with its own numeric suffix. So AUTH_LITE_CLASS_HASH resolves to
 * AUTH_LITE_ROOT + ".42.3", and AUTH_LITE_ATT_PASSWORD_HASH to AUTH_LITE_ROOT + ".43.10".
 */
namespace Melvator.AuthLite.DataStore.ActiveDirectory
{
    /// <summary>
    /// Every member is const, so the concatenations are folded at compile time and the values are
    /// copied into each assembly that uses them; changing a root means rebuilding those callers
    /// too.
    /// </summary>
    public static class Oid
    {
        // Administration
        public const string AUTH_LITE_ROOT = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205";

        //---------------------------------------------------------------------
        // Classes
        //---------------------------------------------------------------------
        public const string AUTH_LITE_ROOT_CLASSES = AUTH_LITE_ROOT + ".42";
        /// <summary>
        /// Each class OID is the classes branch plus a suffix from .1 to .3; a new class needs a
        /// suffix not already used here.
        /// </summary>
        public const string AUTH_LITE_CLASS_KEY = AUTH_LITE_ROOT_CLASSES + ".1";                               // Auth Lite Key
        public const string AUTH_LITE_CLASS_SETTING = AUTH_LITE_ROOT_CLASSES + ".2";                           // Auth Lite Setting
        public const string AUTH_LITE_CLASS_HASH = AUTH_LITE_ROOT_CLASSES + ".3";                              // Auth Lite Hash


        //---------------------------------------------------------------------
        // Attributes
        //---------------------------------------------------------------------
        public const string AUTH_LITE_ROOT_ATTRIBUTES = AUTH_LITE_ROOT + ".43";

        /// <summary>
        /// Attribute suffixes run .1 to .7, then .9 and .10; a new attribute must take a suffix
        /// none of these uses.
        /// </summary>
        public const string AUTH_LITE_ATT_USERNAME = AUTH_LITE_ROOT_ATTRIBUTES + ".1";                         // Username                         [user_name]
        public const string AUTH_LITE_ATT_DOMAIN = AUTH_LITE_ROOT_ATTRIBUTES + ".2";                           // Domain                           [domain]
        public const string AUTH_LITE_ATT_SECRET_ID = AUTH_LITE_ROOT_ATTRIBUTES + ".3";                        // YubiKey Secret ID                [oath_secret_hex]    
        public const string AUTH_LITE_ATT_OTP_COUNTER = AUTH_LITE_ROOT_ATTRIBUTES + ".4";                      // OTP Counter                      [oath_counter]    
        public const string AUTH_LITE_ATT_TIMESTAMP = AUTH_LITE_ROOT_ATTRIBUTES + ".5";                        // Unknown                          [oath_timestamp]
        public const string AUTH_LITE_ATT_PUBLIC_ID = AUTH_LITE_ROOT_ATTRIBUTES + ".6";                        // YubiKey Public ID                [public_id]
        public const string AUTH_LITE_ATT_AES_KEY = AUTH_LITE_ROOT_ATTRIBUTES + ".7";                          // YubiKey AES Key                  [aes_key_hex]       
        public const string AUTH_LITE_ATT_SETTING_VALUE = AUTH_LITE_ROOT_ATTRIBUTES + ".9";                    // AuthLite Setting Value
        public const string AUTH_LITE_ATT_PASSWORD_HASH = AUTH_LITE_ROOT_ATTRIBUTES + ".10";                   // Password hash                    [password_hash]
    }
}
