/*
 * Gathers installation details for the accounting suite from the local machine registry, the file
 * version of a shared DLL, a product manifest lookup and an activation XML file. The Get methods
 * fill private fields that the read-only properties expose, so a property holds data only after
 * its matching Get method has run. InitializeDataFields clears all of those fields to empty
 * strings. GetSTOVersion should run before GetSTOClientId or GetSTOClientName, because both fall
 * back to the accounting version it stores when the registry has no CurrentVersion value. Many
 * lookups that miss a registry key return a fixed message string or an empty string instead of a
 * value.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using Sage.Services;

namespace STOPEPAsynchPlugin
{
    class STOApplicationInfo
    {
        #region Private Constants

        /// <summary>
        /// Public so it can serve as the product name passed to the manifest lookup in
        /// GetSTOVersion.
        /// </summary>
        public const string TIMBERLINE_OFFICE = "Timberline Office";
        private const string HKLM_HIVE = @"HKEY_LOCAL_MACHINE\";
        private const string STO_OFFICE_ACTG_SUBKEY = @"Software\Timberline\OfficeInstalls\Accounting";
        private const string STO_OFFICE_EST_SUBKEY = @"Software\Timberline\OfficeInstalls\Estimating";
        private const string EST_PRECISION_SUBKEY = @"Software\Timberline\Precision";
        /// <summary>
        /// These two texts are returned as ordinary results, not thrown, so callers receive them in
        /// place of real data.
        /// </summary>
        private const string TIMBERLINE_GENERAL_SUBKEY_NOT_FOUND = @"Software\Timberline\General registry entries not found.";
        private const string TIMBERLINE_KEY_NOT_FOUND = @"Timberline\OfficeInstall\Accounting registry entries not found.";

        #endregion

        #region Private Fields
        private string _suiteVersion;
        private string _stoActgVersion;
        private string _stoActgFullCDVersion;
        private string _registrationName;
        private string _registrationNumber;

        #endregion

        public string SuiteVersion      { get { return _suiteVersion; } }

        public string AccountingVersion { get { return _stoActgVersion; } }

        public string AccountingFullCDVersion { get { return _stoActgFullCDVersion; } }

        public string RegistrationName  { get { return _registrationName; } }

        public string RegistrationNumber    { get { return _registrationNumber; } }

        /// <summary>
        /// Initializies the dataField gathered from the STO Registry
        /// </summary>
        public void InitializeDataFields()
        {
            // Uses empty strings rather than null, so values left over from earlier lookups are
            // cleared.
            _suiteVersion = string.Empty;
            _stoActgVersion = string.Empty;
            _stoActgFullCDVersion = string.Empty;
            _registrationName = string.Empty;
            _registrationNumber = string.Empty;
        }

        /// <summary>
        /// Retrives the version of the Accounting application
        /// </summary>
        /// <returns>STO version</returns>
        public string GetSTOVersion()
        {
            // The suite version must be computed first because it is the version argument of the
            // manifest lookup.
            this.GetSTOSuiteVersion();//retreive suite version
            Sage.Services.ProductManifestLite productManifestLite = 
                new Sage.Services.ProductManifestLite();
            _stoActgFullCDVersion = productManifestLite.GetProductVersion(TIMBERLINE_OFFICE, _suiteVersion, "TS");
            // Both accounting fields hold the same manifest result, so AccountingVersion and
            // AccountingFullCDVersion never differ after this call.
            _stoActgVersion = _stoActgFullCDVersion;
            return _stoActgFullCDVersion;
        }

        /// <summary>
        /// Retrives the version of the Timberline Office application suite
        /// </summary>
        public void GetSTOSuiteVersion()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);

            // A missing key or an empty Shared Directory value leaves the suite version empty
            // instead of throwing.
            if (key == null)
            {
                _suiteVersion = "";
                return;
            }

            string dir = key.GetValue("Shared Directory", "").ToString();
            key.Close();
            if (string.IsNullOrEmpty(dir))
            {
                _suiteVersion = "";
                return;
            }
            string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(dir + @"\tsCommon.dll").FileVersion;

            string[] fileVersionArray = fileVersion.Split(new char[] { '.' }, 4);
            _suiteVersion = String.Join(".", fileVersionArray, 0, 2);
        }

        /// <summary>
        /// Retrives the Client ID of the STO registry
        /// </summary>
        /// <returns>STO ClientId (ClientNumber)</returns>
        public string GetSTOClientId()
        {
            // Stays as the result unless a version subkey is found or only the estimating install
            // exists.
            string strClientId = TIMBERLINE_KEY_NOT_FOUND;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(STO_OFFICE_ACTG_SUBKEY);
            if (key != null)
            {
                // The version subkey to read is named by CurrentVersion. When that value is
                // missing or empty, the accounting version stored by GetSTOVersion is used
                // instead.
                string current_version = key.GetValue("CurrentVersion", "").ToString();
                RegistryKey key_current;
                if (!string.IsNullOrEmpty(current_version))
                {
                    key_current = key.OpenSubKey(current_version);
                }
                else
                {
                    key_current = key.OpenSubKey(_stoActgVersion);
                }
                if (key_current != null)
                {
                    // A missing ClientNumber defaults to an empty string, so an existing version
                    // subkey without it yields an empty ID rather than the not-found text.
                    string tempClientId = key_current.GetValue("ClientNumber", "").ToString();
                    key_current.Close();
                    if(tempClientId !=null)
                    {
                        strClientId = tempClientId;
                    }
                }
                key.Close();
            }
            else
            {
                // When there is no accounting key but an estimating key exists, the result is Not
                // Applicable. When neither key exists, the not-found message is returned.
                RegistryKey estimatingKey = Registry.LocalMachine.OpenSubKey(STO_OFFICE_EST_SUBKEY);
                if (estimatingKey != null)
                {
                    estimatingKey.Close();
                    strClientId = "Not Applicable";
                }
            }
            return strClientId;
        }

        /// <summary>
        /// Retrives the Client Name of the STO registry
        /// </summary>
        public string GetSTOClientName()
        {
            string strClientName = TIMBERLINE_KEY_NOT_FOUND;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(STO_OFFICE_ACTG_SUBKEY);
            if (key != null)
            {
                // Uses the same version-subkey lookup as GetSTOClientId, but reads
                // RegistrationName instead.
                string current_version = key.GetValue("CurrentVersion", "").ToString();
                RegistryKey key_current;
                if (!string.IsNullOrEmpty(current_version))
                {
                    key_current = key.OpenSubKey(current_version);
                }
                else
                {
                    key_current = key.OpenSubKey(_stoActgVersion);
                }
                if (key_current != null)
                {
                    string tempClientName = key_current.GetValue("RegistrationName", "").ToString();
                    key_current.Close();
                    if (tempClientName != null)
                    {
                        strClientName = tempClientName;
                    }
                }

                key.Close();
            }
            else
            {
                // Registry.GetValue returns null when the key itself is missing.
                string strPrecisionRegName = Convert.ToString(Registry.GetValue(HKLM_HIVE + EST_PRECISION_SUBKEY, "RegistrationName", ""));
                // An empty or missing precision name keeps the not-found message as the result.
                if (!String.IsNullOrEmpty(strPrecisionRegName))
                {
                    strClientName = strPrecisionRegName;
                }
            }

            // Applied to every outcome, including the not-found message.
            strClientName = CommonMethods.StripProblemSubstrings(strClientName);
            return strClientName;
        }
        /// <summary>
        /// Checks whether the the application installation is a server or workstation.
        /// </summary>
        public static string GetServerOrWorkStation()
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);

            // A missing subkey returns the not-found text, which callers cannot tell apart from
            // the two real answers except by its content.
            if (registryKey == null)
            {
                return TIMBERLINE_GENERAL_SUBKEY_NOT_FOUND;
            }

            string appData = registryKey.GetValue(Resources.AppDataDirectory, "").ToString();
            string localAppData = registryKey.GetValue(Resources.LocalAppDataDirectory, "").ToString();
            registryKey.Close();
            
            // Equal app data and local app data paths mean Server, and different paths mean
            // Client. If either value is empty, the method falls through to Server.
            if (!string.IsNullOrEmpty(appData) && !string.IsNullOrEmpty(localAppData))
            {
                if (appData == localAppData)
                {
                    return "Server";
                }
                else
                {
                    return "Client";
                }
            }
            return "Server";
        }

        /// <summary>
        /// Retrives the RegistrationName & ClientNumber of the Server, from the AccActivation.xml in the WinInst folder of the Accounting module
        /// </summary>
        public void GetClientDataFromServer()
        {
            // Cleared first, so a missing file or node leaves empty values instead of ones from an
            // earlier call.
            _registrationName = string.Empty;
            _registrationNumber = string.Empty;
            string sysDirectory = GetTimberlineSystemDirectory();
            // For a system directory of D:\Data the path becomes
            // D:\Data\Accounting\WinInst\AccActivation.xml. An empty directory yields a relative
            // path, which is resolved against the current directory.
            string actDataAccessXMLPath = Path.Combine(sysDirectory, "Accounting" +
                                                       Path.DirectorySeparatorChar + "WinInst" +
                                                       Path.DirectorySeparatorChar + "AccActivation.xml");
            if (File.Exists(actDataAccessXMLPath))
            {
                var dataAccessDoc = new XmlDocument();
                // A null resolver stops Load from fetching external resources such as DTDs or
                // external entities.
                dataAccessDoc.XmlResolver = null;
                dataAccessDoc.Load(actDataAccessXMLPath);

                // The leading // matches the first Configuration/RegistrationName pair at any
                // depth in the document.
                XmlNode configurationNode = dataAccessDoc.SelectSingleNode("//Configuration/RegistrationName");
                if (configurationNode != null)
                {
                    _registrationName = configurationNode.InnerText;
                }

                configurationNode = dataAccessDoc.SelectSingleNode("//Configuration/ClientNumber");
                if (configurationNode != null)
                {
                    _registrationNumber = configurationNode.InnerText;
                }
            }
        }

        /// <summary>
        /// Retrives the SystemDirectory(installation directory patch of TL Involve)
        /// </summary>
        public string GetTimberlineSystemDirectory()
        {
            string systemDirectory = string.Empty;
            // Opens the key read-only. This reads the same value that GetServerOrWorkStation
            // compares against the local app data directory.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey, false);
            if (key != null)
            {
                systemDirectory = key.GetValue(Resources.AppDataDirectory, "").ToString();
                key.Close();
            }
            
            return systemDirectory;
        }
    }
}
