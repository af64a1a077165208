// Stand-in for the installed suite's preference API, which is not here: a preference is the
// value `name` under the LocalMachine registry key SOFTWARE\tsxCore\<section>.
namespace Sage.GoldInterop
{
    using Microsoft.Win32;

    /// <summary>
    /// Names and values of the preferences that the plugins read
    /// </summary>
    public static class XPref
    {
        public const string XPREF_TSPREF = "TSPref";
        public const string XPREF_PEP_OPT_OUT = "PEPOptOut";
        public const string XPREF_PEP_EVALUATE = "Evaluate";
        public const string XPREF_PEP_DECLINE = "Decline";
    }

    /// <summary>
    /// Reads stored preferences
    /// </summary>
    public static class tsxCore
    {
        public enum PrefLocation
        {
            PrefLocationLocalMachine
        }

        /// <summary>
        /// The stored preference, or null when there is none
        /// </summary>
        public static string GetPreference(PrefLocation location, string section, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\tsxCore\" + section))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }
    }
}
