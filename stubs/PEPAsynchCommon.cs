// Stand-in for the message host's plugin contract, which is not here: the interface that the
// host calls and the message that the plugins fill.
namespace PEPAsynchCommon
{
    using System.Collections.Generic;

    /// <summary>
    /// What the host calls on every plugin
    /// </summary>
    public interface IPEPAsynchronousPluginInterface
    {
        string CommandID();

        string ApplicationID();

        /// <summary>
        /// Fills the outgoing message; false drops it.
        /// </summary>
        bool SupplementData(PEPData pd);

        /// <summary>
        /// Runs after the host's upload with its status.
        /// </summary>
        void PostUploadCallback(string status);
    }

    /// <summary>
    /// One outgoing message
    /// </summary>
    public class PEPData
    {
        public string Tag2;
        public string applicationIDOverride;
        public string PEPURLOverride;
        public string SageIdentityAtlasID;
        public string SageIdentityCustomerID;
        public string SageIdentityUserID;
        public string SageIdentityProductKey;

        /// <summary>
        /// Null until a plugin creates it
        /// </summary>
        public Dictionary<string, string> CustomEnvironmentFields;

        /// <summary>
        /// Null until a plugin creates it
        /// </summary>
        public Dictionary<string, string> ApplicationDataFields;
    }
}
