/*
 * Reports the installed estimating version when it differs from the one recorded in a settings
 * file. The version goes in as the EstimatingVersion field, alongside the shared installation,
 * web-server and browser details. SupplementData resets the fields, loads the recorded version,
 * application id and target URL, then checks opt-out and version. The version lookup also stores
 * the full version that is sent and that PostUploadCallback writes back after a successful upload,
 * so the two calls must happen in that order on one instance.
 */
namespace STOPEPAsynchPlugin
{
    using System;
    #region Usings

    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using Sage.GoldInterop;
    using Sage.Services;

    #endregion

    [ProgId("Sage.STOPEPAsynchPlugin.CheckEstimatingPlugin")]
    [ComVisible(true)]
    [Guid("547DD7A1-92A0-470a-BD1A-4F7196B694C7")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CheckEstimatingPlugin : PEPAsynchCommon.IPEPAsynchronousPluginInterface
    {
        private string stoAppId;
        private string targetURL;
        private string stoEstVersion;
        private string _stoEstFullCDVersion;

        private readonly STOApplicationInfo stoAppInfo = new STOApplicationInfo();

        #region Helpers

        private void InitializeDataFields()
        {
            stoAppId = string.Empty;
            targetURL = string.Empty;
            stoEstVersion = string.Empty;
            stoAppInfo.InitializeDataFields();
            _stoEstFullCDVersion = string.Empty;
        }

        private void GetPEPSettings(PEPAsynchCommon.PEPData pepData)
        {
            RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);

            if (baseKey != null)
            {
                // An empty registry value makes Path.Combine return the bare file name, which
                // moves the lookup on to the next directory value.
                string pepSettingsFile = Path.Combine(baseKey.GetValue(Resources.LocalAppDataDirectory, "").ToString(), Resources.EstimatingSettingsFile);
                if (pepSettingsFile == Resources.EstimatingSettingsFile)
                    pepSettingsFile = Path.Combine(baseKey.GetValue(Resources.WorkstationAppDataDirectory, "").ToString(), Resources.EstimatingSettingsFile);
                if (pepSettingsFile == Resources.EstimatingSettingsFile)
                    pepSettingsFile = Path.Combine(baseKey.GetValue(Resources.AppDataDirectory, "").ToString(), Resources.EstimatingSettingsFile);

                if (File.Exists(pepSettingsFile))
                {
                    StreamReader sr = new StreamReader(pepSettingsFile);
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith(Resources.STOAppId))
                            stoAppId = line.Replace(Resources.STOAppId + "=", "");
                        else if (line.StartsWith(Resources.TargetURL))
                            targetURL = line.Replace(Resources.TargetURL + "=", "");
                        else if (line.StartsWith(Resources.CurrentSTOEstimatingVersion))
                            stoEstVersion = line.Replace(Resources.CurrentSTOEstimatingVersion + "=", "");
                    }
                    sr.Close();
                }
                baseKey.Close();
            }

            if (stoAppId == "")   // This plugin always sends the version, so don't need to send here
                stoAppId = CommonMethods.ApplicationID();
            if (targetURL == "")
                targetURL = CommonMethods.PEPServerURL();

            pepData.applicationIDOverride = stoAppId;
            pepData.PEPURLOverride = targetURL;
        }

        private bool CompareEstVersions()
        {
            // Uses exact string equality rather than an ordered comparison, so any difference,
            // including an older installed version, makes Enabled report.
            return GetEstVersion() == GetEstRegistryVersion();
        }

        private string GetEstVersion()
        {
            // Called before SuiteVersion is read below; its return value is not used.
            stoAppInfo.GetSTOSuiteVersion();

            // get Est Version
            ProductManifestLite pm = new ProductManifestLite();

            // Try to guess the edition
            _stoEstFullCDVersion = pm.GetProductVersion(STOApplicationInfo.TIMBERLINE_OFFICE, stoAppInfo.SuiteVersion, "EST_APP_EXTENDED");
            // The extended edition is tried first. A null or empty result falls back to standard,
            // and if both are empty the field stays empty.
            if (string.IsNullOrEmpty(_stoEstFullCDVersion))
                _stoEstFullCDVersion = pm.GetProductVersion(STOApplicationInfo.TIMBERLINE_OFFICE, stoAppInfo.SuiteVersion, "EST_APP_STANDARD");

            // Side effect: _stoEstFullCDVersion is what SupplementData sends and what
            // PostUploadCallback records, so this has to run, through Enabled, before either.
            return _stoEstFullCDVersion;
        }

        private string GetEstRegistryVersion()
        {
            return stoEstVersion;
        }

        private bool Enabled()
        {
            // Opt-out short-circuits, so the manifest lookup runs only when the customer has not
            // declined.
            return !CommonMethods.GetCustomerOptOut() && !CompareEstVersions();
        }

        #endregion

        public string CommandID()
        {
            return "STO Estimating";
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        public bool SupplementData(PEPAsynchCommon.PEPData pd)
        {
            InitializeDataFields();
            GetPEPSettings(pd);

            if (!Enabled())
                return false;

            // The collection may be absent on a fresh record. Dictionary.Add throws if
            // EstimatingVersion is already present.
            if (pd.CustomEnvironmentFields == null)
                pd.CustomEnvironmentFields = new Dictionary<string, string>();
            pd.CustomEnvironmentFields.Add("EstimatingVersion", _stoEstFullCDVersion);

            CommonMethods.GetClientAndInstallationInfo(pd);
            CommonMethods.GetWebSiteAndBrowserInfo(pd);

            return true;
        }

        private void PutPEPSettings()
        {
            string pepSettingsDirectory = CommonMethods.GetPluginDataStorageDirectory();

            if (!String.IsNullOrEmpty(pepSettingsDirectory))
            {
                string pepSettingsFile = Path.Combine(pepSettingsDirectory, Resources.EstimatingSettingsFile);

                if (File.Exists(pepSettingsFile))
                {
                    FileAttributes attrib = File.GetAttributes(pepSettingsFile);
                    if ((attrib & FileAttributes.Hidden) == FileAttributes.Hidden)
                        File.SetAttributes(pepSettingsFile, FileAttributes.Normal);
                }

                // The file is rewritten as three key=value lines in the format GetPEPSettings
                // parses. Clearing Hidden beforehand is what lets this overwrite open it.
                StreamWriter sw = new StreamWriter(pepSettingsFile, false);
                sw.WriteLine(Resources.CurrentSTOEstimatingVersion + "=" + stoEstVersion);
                sw.WriteLine(Resources.STOAppId + "=" + stoAppId);
                sw.WriteLine(Resources.TargetURL + "=" + targetURL);
                sw.Flush();
                sw.Close();

                File.SetAttributes(pepSettingsFile, FileAttributes.Hidden);
            }
        }

        public void PostUploadCallback(string status)
        {
            if (status.Equals(CommonMethods.RESULT_SUCCESS))
            {
                // Only on success is the sent version recorded, so a later run with the same
                // installed version finds equal strings and does not report.
                stoEstVersion = _stoEstFullCDVersion;
                PutPEPSettings();
            }
        }
    }
}
