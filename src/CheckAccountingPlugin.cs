/*
 * Decides whether to report the installed accounting version and, if it reports, fills the upload
 * record with installation, web-server and browser details. SupplementData resets the fields and
 * reads the last recorded version, application id and target URL from a settings file. It returns
 * true only when the customer has not opted out and the installed version is newer or otherwise
 * differs. After a successful upload, PostUploadCallback writes the current version back, so later
 * runs compare against it. SupplementData must run before PostUploadCallback on the same instance,
 * because the id and URL it loads are written back unchanged.
 */
namespace STOPEPAsynchPlugin
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using Sage.GoldInterop;
    using Sage.Services;

    [ProgId("Sage.STOPEPAsynchPlugin.CheckAccountingPlugin")]
    [ComVisible(true)]
    [Guid("3CFA4FFB-6A23-45ef-8A47-6BE917905D9F")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CheckAccountingPlugin : PEPAsynchCommon.IPEPAsynchronousPluginInterface
    {
        private string stoAppId;
        private string targetURL;
        private string stoActgVersion;

        private readonly STOApplicationInfo stoAppInfo = new STOApplicationInfo();

        #region IPEPAsynchronousPluginInterface Members

        private void InitializeDataFields()
        {
            stoAppInfo.InitializeDataFields();

            stoAppId = string.Empty;
            targetURL = string.Empty;
            stoActgVersion = string.Empty;
        }

        private bool Enabled()
        {
            return !CommonMethods.GetCustomerOptOut() && !CompareSTOVersions();
        }

        private void GetPEPSettings(PEPAsynchCommon.PEPData pepData)
        {
            RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);

            if (baseKey != null)
            {
                // A missing registry value yields an empty directory, and Path.Combine with an
                // empty first part returns the bare file name. The equality checks below detect
                // that and fall back to the next value, in the same order as
                // GetPluginDataStorageDirectory.
                string pepSettingsFile = Path.Combine(baseKey.GetValue(Resources.LocalAppDataDirectory, "").ToString(), Resources.AccountingSettingsFile);
                if (pepSettingsFile == Resources.AccountingSettingsFile)
                    pepSettingsFile = Path.Combine(baseKey.GetValue(Resources.WorkstationAppDataDirectory, "").ToString(), Resources.AccountingSettingsFile);
                if (pepSettingsFile == Resources.AccountingSettingsFile)
                    pepSettingsFile = Path.Combine(baseKey.GetValue(Resources.AppDataDirectory, "").ToString(), Resources.AccountingSettingsFile);

                if (File.Exists(pepSettingsFile))
                {
                    StreamReader sr = new StreamReader(pepSettingsFile);
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Lines are key=value, and the value is what remains after removing
                        // "key=". A repeated key keeps the last line's value, and lines matching
                        // no key are ignored.
                        if (line.StartsWith(Resources.STOAppId))
                            stoAppId = line.Replace(Resources.STOAppId + "=", "");
                        else if (line.StartsWith(Resources.TargetURL))
                            targetURL = line.Replace(Resources.TargetURL + "=", "");
                        else if (line.StartsWith(Resources.CurrentSTOAccountingVersion))
                            stoActgVersion = line.Replace(Resources.CurrentSTOAccountingVersion + "=", "");
                    }
                    sr.Close();
                }
                baseKey.Close();
            }

            // An empty id or URL, left by a missing file, key or line, falls back to the built-in
            // defaults, so the overrides below are never empty.
            if (stoAppId == "")   // This plugin always sends the version, so don't need to send here
                stoAppId = CommonMethods.ApplicationID();
            if (targetURL == "")
                targetURL = CommonMethods.PEPServerURL();

            pepData.applicationIDOverride = stoAppId;
            pepData.PEPURLOverride = targetURL;
        }

        public void PutPEPSettings()
        {
            string pepSettingsDirectory = CommonMethods.GetPluginDataStorageDirectory();

            if (!String.IsNullOrEmpty(pepSettingsDirectory))
            {
                string pepSettingsFile = Path.Combine(pepSettingsDirectory, Resources.AccountingSettingsFile);

                if (File.Exists(pepSettingsFile))
                {
                    FileAttributes attrib = File.GetAttributes(pepSettingsFile);
                    if ((attrib & FileAttributes.Hidden) == FileAttributes.Hidden)
                        File.SetAttributes(pepSettingsFile, FileAttributes.Normal);
                }

                // Opening a hidden file for overwrite fails, which is why Hidden is cleared above
                // and set again after writing. Setting Normal also drops any other attributes.
                StreamWriter sw = new StreamWriter(pepSettingsFile, false);
                sw.WriteLine(Resources.CurrentSTOAccountingVersion + "=" + stoActgVersion);
                sw.WriteLine(Resources.STOAppId + "=" + stoAppId);
                sw.WriteLine(Resources.TargetURL + "=" + targetURL);
                sw.Flush();
                sw.Close();

                File.SetAttributes(pepSettingsFile, FileAttributes.Hidden);
            }
        }

        public bool CompareSTOVersions()
        {
            string stoActg = stoAppInfo.GetSTOVersion();
            string stoActgRegistry = GetSTORegistryVersion();

            // Versions are compared as zero-padded digit strings: an installed "10.2" gives
            // "010002" against a recorded "9.8" giving "009008", so the installed version is newer
            // and the result is false.
            if (FormatVersion(stoActg).CompareTo(FormatVersion(stoActgRegistry)) > 0)
                return false;

            if (GetSuite(stoActg).CompareTo(GetSuite(stoActgRegistry)) != 0)
                return false;

            bool stoHasUpdate = stoActg.Contains(Resources.UpdateString);
            bool registryHasUpdate = stoActgRegistry.Contains(Resources.UpdateString);

            // With an update marker on both sides, the text after it is compared the same padded
            // way. An update on only one side counts as a change.
            if (stoHasUpdate && registryHasUpdate == true)
            {
                string stoUpdate = stoActg.Substring(stoActg.IndexOf(Resources.UpdateString) + 7);
                string regUpdate = stoActgRegistry.Substring(stoActgRegistry.IndexOf(Resources.UpdateString) + 7);
                if (FormatVersion(stoUpdate).CompareTo(FormatVersion(regUpdate)) > 0)
                    return false;
            }
            else if (stoHasUpdate != registryHasUpdate)
                return false;

            return stoActg.CompareTo(stoActgRegistry) <= 0;
        }

        /// <summary>
        /// Keeps the text before the first space, pads each dot-separated part to three digits and
        /// joins them, so "7.40.1 Acc" becomes "007040001". String order then follows numeric order
        /// for parts of up to three digits and equal part counts.
        /// </summary>
        private static string FormatVersion(string stoVersion)
        {
            char[] separator = {'.'};

            if (stoVersion.IndexOf(" ") > 0)
                stoVersion = stoVersion.Substring(0, stoVersion.IndexOf(" "));
            string[] verparts = stoVersion.Split(separator);
            for (int i = 0; i < verparts.Length; ++i)
                verparts[i] = verparts[i].PadLeft(3, '0');
            return String.Join(string.Empty, verparts);
        }

        /// <summary>
        /// Returns whichever of "Acc", "DM" or "Est" is found first, searched in that order, cut at
        /// the next space: "9.8 Acc 9.8" yields "Acc". Returns empty when none occurs.
        /// </summary>
        private static string GetSuite(string stoVersion)
        {
            int i = stoVersion.IndexOf("Acc ");
            if (i < 0)
                i = stoVersion.IndexOf("DM ");
            if (i < 0)
                i = stoVersion.IndexOf("Est ");
            if (i < 0)
                return string.Empty;

            return stoVersion.Substring(i, stoVersion.IndexOf(" ", i) - i);
        }

        /// <summary>
        /// Returns the version GetPEPSettings read from the settings file, not a registry value.
        /// </summary>
        private string GetSTORegistryVersion()
        {
           return stoActgVersion;
        }

        #endregion

        #region IPEPAsynchronousPluginInterface Members

        public string CommandID()
        {
            return "STO Accounting";
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        /// <summary>
        /// Resetting first keeps values from an earlier call on this instance from leaking in. The
        /// overrides reach pd even when reporting is disabled.
        /// </summary>
        public bool SupplementData(PEPAsynchCommon.PEPData pd)
        {
            InitializeDataFields();
            GetPEPSettings(pd);

            if (!Enabled())
                return false;

            // GetClientAndInstallationInfo creates CustomEnvironmentFields, which
            // GetWebSiteAndBrowserInfo needs, so this order matters.
            CommonMethods.GetClientAndInstallationInfo(pd);
            CommonMethods.GetWebSiteAndBrowserInfo(pd);

            return true;
        }

        public void PostUploadCallback(string status)
        {
            if (status.Equals(CommonMethods.RESULT_SUCCESS))
            {
                // Only a success status records the version; any other status leaves the file as
                // it was.
                stoActgVersion = stoAppInfo.AccountingFullCDVersion;
                PutPEPSettings();
            }
        }

        #endregion
    }
}
