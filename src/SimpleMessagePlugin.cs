/*
 * A plugin whose command id comes from the caller. If the customer has not opted out, it fills the
 * record with the shared installation, web-server and browser details and returns true. It keeps
 * nothing after the upload.
 */
namespace STOPEPAsynchPlugin
{

    using System.Runtime.InteropServices;
    using PEPAsynchCommon;

    [ProgId("Sage.STOPEPAsynchPlugin.SimpleMessagePlugin")]
    [ComVisible(true)]
    [Guid("84978297-17C2-454F-BBFA-180296807DE0")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SimpleMessagePlugin : IPEPAsynchronousPluginInterface
    {
        private string _commandID;
        private readonly STOApplicationInfo stoAppInfo = new STOApplicationInfo();

        /// <summary>
        /// For COM activation by ProgId, which needs a parameterless constructor; no command id is set.
        /// </summary>
        public SimpleMessagePlugin()
        {
        }

        /// <summary>
        /// The parameterless constructor leaves _commandID null, so CommandID returns null for
        /// instances made that way.
        /// </summary>
        public SimpleMessagePlugin(string commandID)
        {
            _commandID = commandID;
        }

        #region IPEPAsynchronousPluginInterface Members

        public string CommandID()
        {
            return _commandID;
        }

        private void InitializeDataFields()
        {
            stoAppInfo.InitializeDataFields();
        }

        private bool Enabled()
        {
            return !CommonMethods.GetCustomerOptOut();
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        public bool SupplementData(PEPData pd)
        {
            InitializeDataFields();

            if (!Enabled())
                return false;

            // Installation info comes first because it creates the CustomEnvironmentFields that
            // the web-site and browser collector needs.
            CommonMethods.GetClientAndInstallationInfo(pd);
            CommonMethods.GetWebSiteAndBrowserInfo(pd);

            return true;
        }

        /// <summary>
        /// Empty because this plugin holds no state between uploads.
        /// </summary>
        public void PostUploadCallback(string status)
        { }

        #endregion
    }
}
