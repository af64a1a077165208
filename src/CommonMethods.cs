/*
 * Shared helpers for the plugins: the opt-out check, the default application id and server URL,
 * text cleanup, and collectors that add client, installation, web-server, web-site and browser
 * details to an upload record. GetClientAndInstallationInfo must run before
 * GetWebSiteAndBrowserInfo, since only the former creates CustomEnvironmentFields. Web-server
 * detection sends HTTP requests to this machine, and the registry lookups turn missing keys into
 * empty strings.
 */
namespace STOPEPAsynchPlugin
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using PEPAsynchCommon;
    using Sage.GoldInterop;

    #endregion

    /// <summary>
    /// Common methods used by the plugins
    /// </summary>
    class CommonMethods
    {
        /// <summary>
        /// LoadLibrary returns IntPtr.Zero when the DLL cannot be loaded. GetWebSiteAndBrowserInfo
        /// uses it only as a presence test and frees the handle at once.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr FreeLibrary(IntPtr libraryPointer);

        /// <summary>
        /// Starts from the evaluate value, and a non-blank preference, trimmed, replaces it. Only
        /// an exact match with the decline value counts as opted out, so a missing or empty
        /// preference means not opted out.
        /// </summary>
        public static bool GetCustomerOptOut()
        {
            String pepEvaluate = XPref.XPREF_PEP_EVALUATE;
            String optOutSetting = tsxCore.GetPreference(tsxCore.PrefLocation.PrefLocationLocalMachine, XPref.XPREF_TSPREF, XPref.XPREF_PEP_OPT_OUT);

            if (optOutSetting != null && !optOutSetting.Equals(""))
            {
                optOutSetting = optOutSetting.Trim();
                pepEvaluate = optOutSetting;
            }

            return pepEvaluate == XPref.XPREF_PEP_DECLINE;
        }


        private const string BROWSER_KEY = @"Software\Clients\StartMenuInternet";

        /// <summary>
        /// The status the plugins compare in PostUploadCallback; only this value counts as a
        /// successful upload.
        /// </summary>
        public static string RESULT_SUCCESS = "UPLOAD_OK";

        public enum BrowserCheckType { Default, Installed };

        public static string ApplicationID()
        {
            return "YOUR_APPLICATION_ID";
        }

        public static string PEPServerURL()
        {
            return "https://pep.example/pepwebservice.asmx";
        }

		/// <summary>
		/// Order matters: encoded ampersands are replaced before the bare one, otherwise
		/// "&amp;amp;" would become " and amp;". Backslashes become apostrophes, and then every
		/// apostrophe is dropped. The last pass turns each pair of spaces into one, so "A &amp; B"
		/// gives "A  and  B" and then "A and B".
		/// </summary>
		public static string StripProblemSubstrings(string inString)
		{
            string outString = inString.Replace("&amp;", " and ");
		    outString = outString.Replace("&#x0;", " and ");
			outString = outString.Replace("&", " and ");
			outString = outString.Replace('\\', '\'');
			outString = outString.Replace("'", "");

		    return outString.Replace("  ", " ");
		}

	    public static void GetClientAndInstallationInfo(PEPAsynchCommon.PEPData pd)
	    {
			// "Server" installs read the client id and name locally; any other value fetches
			// registration data from the server. In both branches the id fills all three identity
			// fields and the version also becomes the product key.
			string serverOrWorkStation = STOApplicationInfo.GetServerOrWorkStation();

            if (pd.CustomEnvironmentFields == null)
                pd.CustomEnvironmentFields = new Dictionary<string, string>();

            STOApplicationInfo stoInfo = new STOApplicationInfo();

			if (serverOrWorkStation == "Server")
			{
				stoInfo.GetSTOVersion();
				pd.CustomEnvironmentFields.Add("ClientId", stoInfo.GetSTOClientId());
				pd.SageIdentityAtlasID = pd.SageIdentityCustomerID = pd.SageIdentityUserID = stoInfo.GetSTOClientId();
                pd.CustomEnvironmentFields.Add("ClientName", stoInfo.GetSTOClientName());
                pd.CustomEnvironmentFields.Add("Version", stoInfo.GetSTOVersion());
				pd.SageIdentityProductKey = stoInfo.GetSTOVersion();
			}
			else
			{
				stoInfo.GetSTOVersion();
				stoInfo.GetClientDataFromServer();
                pd.CustomEnvironmentFields.Add("ClientId", stoInfo.RegistrationNumber);
				pd.SageIdentityAtlasID = pd.SageIdentityCustomerID = pd.SageIdentityUserID = stoInfo.RegistrationNumber;
                pd.CustomEnvironmentFields.Add("ClientName", stoInfo.RegistrationName);
                pd.CustomEnvironmentFields.Add("Version", stoInfo.AccountingFullCDVersion);
				pd.SageIdentityProductKey = stoInfo.AccountingFullCDVersion;
			}
			// Added in both branches. Add throws if pd already holds any of these keys, so each
			// record passes through here once.
			pd.CustomEnvironmentFields.Add("InstallType", serverOrWorkStation);
        }

        public static void GetWebSiteAndBrowserInfo(PEPAsynchCommon.PEPData pd)
        {
            // Assumes CustomEnvironmentFields already exists.
            pd.CustomEnvironmentFields.Add("WebServer", GetWebServer());

            // The web administration DLL under %SystemRoot%\system32\inetsrv is loaded only to
            // test whether it exists. When it does, WebSiteMethods supplies the default and other
            // sites; otherwise both fields read "Not found".
            IntPtr sitePointer = LoadLibrary(Environment.GetEnvironmentVariable("SystemRoot") + @"\system32\inetsrv\Microsoft.Web.Administration.dll");
            if (sitePointer != IntPtr.Zero)
            {
                FreeLibrary(sitePointer);
		        pd.CustomEnvironmentFields.Add("DefaultWebSite", WebSiteMethods.GetWebSites(WebSiteMethods.WebsiteType.Default));
		        pd.CustomEnvironmentFields.Add("OtherWebSites", WebSiteMethods.GetWebSites(WebSiteMethods.WebsiteType.Other));
            }
            else
            {
                pd.CustomEnvironmentFields.Add("DefaultWebSite", "Not found");
                pd.CustomEnvironmentFields.Add("OtherWebSites", "Not found");
            }

            pd.CustomEnvironmentFields.Add("DefaultWebBrowser", GetWebBrowserInfo(CommonMethods.BrowserCheckType.Default));
            pd.CustomEnvironmentFields.Add("InstalledWebBrowsers", GetWebBrowserInfo(CommonMethods.BrowserCheckType.Installed));
        }

        private static string GetWebServer()
        {
            // Any HTTP response counts as running, error pages included, because GetFromUrl
            // returns the error response. A second request then reads the Server header.
            string url = System.Environment.ExpandEnvironmentVariables("http://%COMPUTERNAME%/");
            if (IsWebServerRunning(url))
                return GetWebServerType(url);
            else
                return "Not installed";
        }

        private static string GetWebBrowserInfo(CommonMethods.BrowserCheckType checkType)
        {
            string webBrowserStatus = string.Empty;

            // Try current user
            RegistryKey browsersKey = Registry.CurrentUser.OpenSubKey(BROWSER_KEY);
            // Current-user entries win; the machine-wide key is used only when the user key is
            // missing or has no subkeys.
            if (browsersKey == null || browsersKey.SubKeyCount == 0)
            {
                if (browsersKey != null)
                    browsersKey.Close();
                // Try local machine
                browsersKey = Registry.LocalMachine.OpenSubKey(BROWSER_KEY);
            }

            if (browsersKey != null && browsersKey.SubKeyCount > 0)
            {
                switch (checkType)
                {
                    case CommonMethods.BrowserCheckType.Default:
                        webBrowserStatus = browsersKey.GetValue("", string.Empty).ToString();
                        break;

                    case CommonMethods.BrowserCheckType.Installed:
                        foreach (string s in browsersKey.GetSubKeyNames())
                        {
                            string subKey = s + @"\shell\open\command";
                            RegistryKey commandKey = browsersKey.OpenSubKey(subKey);

                            if (commandKey != null)
                            {
                                string browserPath = commandKey.GetValue("", string.Empty).ToString();
                                commandKey.Close();
                                // Quotes are stripped so a quoted path resolves. A command that
                                // still carries arguments fails the version lookup and is listed
                                // as Unknown, giving output such as "A: 1.0; B: Unknown; ".
                                browserPath = browserPath.Replace("\"", "");

                                try
                                {
                                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(browserPath);
									webBrowserStatus = webBrowserStatus + s + ": " + myFileVersionInfo.FileVersion.ToString() + "; ";
                                }
                                catch (Exception ex)
                                {
                                    webBrowserStatus = webBrowserStatus + s + ": Unknown; ";
                                }
                            }
                        }
                        break;
                }

            }
            if (browsersKey != null)
                browsersKey.Close();
            return webBrowserStatus;
        }

        private static Boolean IsWebServerRunning(string url)
        {
            using (HttpWebResponse webResponse = GetFromUrl(url))
            {
                return webResponse == null ? false : true;
            }
        }

        private static string GetWebServerType(string url)
        {
            string serverType = string.Empty;

            using (HttpWebResponse webResponse = GetFromUrl(url))
            {
                if (webResponse != null)
                    serverType = webResponse.Server;
            }

            return serverType;
        }

        /// <summary>
        /// An HTTP error status raises WebException carrying the server's response, which is
        /// returned so callers still see the server. Connection failures carry no response and
        /// yield null.
        /// </summary>
        private static HttpWebResponse GetFromUrl(string url)
        {
            HttpWebResponse webResponse = null;

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                webRequest.Abort();
            }
            catch (WebException webEx)
            {
                webResponse = (HttpWebResponse)webEx.Response;
            }

            return webResponse;
        }

        /// <summary>
        /// Returns the first non-empty of the three app-data registry values, in the same order as
        /// the plugins' settings lookup. Returns empty when the key or all values are missing, and
        /// callers then write nothing.
        /// </summary>
        public static string GetPluginDataStorageDirectory()
        {
            string pepSettingsDirectory = string.Empty;

            RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);

            if (baseKey != null)
            {
                pepSettingsDirectory = baseKey.GetValue(Resources.LocalAppDataDirectory, string.Empty).ToString();
                if (string.IsNullOrEmpty(pepSettingsDirectory))
                    pepSettingsDirectory = baseKey.GetValue(Resources.WorkstationAppDataDirectory, string.Empty).ToString();
                if (string.IsNullOrEmpty(pepSettingsDirectory))
                    pepSettingsDirectory = baseKey.GetValue(Resources.AppDataDirectory, string.Empty).ToString();
                baseKey.Close();
            }

            return pepSettingsDirectory;
        }
    }
}
