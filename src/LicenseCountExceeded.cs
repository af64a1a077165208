/*
 * Collects license-limit incidents that arrive in the record's Tag2 field and reports them at most
 * once a day. SupplementData loads saved state from a binary file once per instance, counts the
 * incident and saves at once. It returns true only when a full day has passed since the last
 * successful send. PostUploadCallback then stamps the send time, clears the incidents and saves
 * again, so counts gathered between sends survive restarts.
 */
namespace STOPEPAsynchPlugin
{

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using Microsoft.Win32;
    using PEPAsynchCommon;

    [ProgId("Sage.STOPEPAsynchPlugin.LicenseCountExceeded")]
    [ComVisible(true)]
    [Guid("DA487486-DB14-48d0-B0B0-91C4FB8F9364")]
    [ClassInterface(ClassInterfaceType.None)]
    public class LicenseCountExceeded : IPEPAsynchronousPluginInterface
    {
        /// <summary>
        /// File name joined to the message directory read from the registry.
        /// </summary>
        private const string fileID = "F3E5C60B2DC040a5B2632A56A8BDB57D.alc";

        private AccumulatedLicenseCountInformation _alci;
        private string _alciFilePath;

        /// <summary>
        /// Reads only while _alci is null, so the file is read once per instance. The layout is
        /// Int64 LastSent from DateTime.ToBinary, then an Int32 entry count, then for each entry a
        /// length-prefixed key string and NumUses and TimesExceeded as Int32. It matches
        /// SerializeAccumulatedLicenseCountInformation.
        /// </summary>
        private void loadAccumulatedLicenseCountInformation()
        {
            if (_alci == null)
            {
                try
                {
                    RegistryKey pepKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sage\PEP");
                    if (pepKey != null)
                    {
                        _alciFilePath = Path.Combine(     pepKey.GetValue("PEPWSMessageDirectory", "").ToString(), fileID);
                        pepKey.Close();
                    }

                    // A missing registry key leaves the path null, so File.Exists returns false
                    // and the state starts empty.
                    if (File.Exists(_alciFilePath))
                    {
                        using (Stream readStream = File.Open(_alciFilePath, FileMode.Open))
                        {
                            BinaryReader reader = new BinaryReader(readStream);
                            AccumulatedLicenseCountInformation alci = new AccumulatedLicenseCountInformation();

                            alci.LastSent = DateTime.FromBinary(reader.ReadInt64());
                            int count = reader.ReadInt32();
                            for (int i = 0; i < count; ++i)
                            {
                                string licenseKey = reader.ReadString();
                                ApplicationLicenseUseInformation useInfo = new ApplicationLicenseUseInformation(reader.ReadInt32());
                                useInfo.TimesExceeded = reader.ReadInt32();
                                alci.Incidents[licenseKey] = useInfo;
                            }
                            _alci = alci;

                            readStream.Close();
                        }
                    }
                    else
                        _alci = new AccumulatedLicenseCountInformation();
                }
                catch (Exception ex)
                {
                    // Any read failure, such as a truncated file, drops the saved contents and
                    // starts from empty state.
                    _alci = new AccumulatedLicenseCountInformation();
                }
            }
        }

        public bool Enabled()
        {
            return !(CommonMethods.GetCustomerOptOut());
        }

        public string CommandID()
        {
            return "STO LicenseCountExceeded";
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        public bool SupplementData(PEPData pd)
        {
            if (!Enabled())
                return false;

            loadAccumulatedLicenseCountInformation();

            // Tag2 must be "key:limit", so "ABC:5" gives key ABC and limit 5. An empty value or
            // any other number of colon-separated parts returns false, and a non-numeric limit
            // makes int.Parse throw.
            if (string.IsNullOrEmpty(pd.Tag2))
                return false;

            string workingKey = pd.Tag2;

            string[] tokens = workingKey.Split(':');

            if (tokens.Length != 2)
                return false;

            string licenseKey = tokens[0];
            int maxNamedLicenses = int.Parse(tokens[1]);

            // A repeat incident only increments TimesExceeded and keeps the limit stored with the
            // first one. A new entry starts at 1.
            if (_alci.Incidents.ContainsKey(licenseKey))
                ++_alci.Incidents[licenseKey].TimesExceeded;
            else
                _alci.Incidents.Add(licenseKey, new ApplicationLicenseUseInformation(maxNamedLicenses));

            // Saved before the interval check, so the incident is kept even when nothing is sent
            // now.
            SerializeAccumulatedLicenseCountInformation();

            // Ony need to send every twenty four hours
            pd.Tag2 = null;

            // Days counts whole days, so 23 hours gives 0 and no send, while 30 hours gives 1.
            // LastSent starts at DateTime.MinValue, so the first report from empty state is sent.
            TimeSpan timeSinceLastSent = DateTime.UtcNow - _alci.LastSent;
            if (timeSinceLastSent.Days < 1)
                return false;

            CommonMethods.GetClientAndInstallationInfo(pd);

            if (pd.ApplicationDataFields == null)
                pd.ApplicationDataFields = new Dictionary<string, string>();

            // Each license key becomes a field valued "NumUses:TimesExceeded", for example "5:3".
            foreach (KeyValuePair<string, ApplicationLicenseUseInformation> assoc in _alci.Incidents)
                pd.ApplicationDataFields.Add(assoc.Key, assoc.Value.NumUses + ":" + assoc.Value.TimesExceeded);

            // Added only when LastSent is not MinValue, that is, after an earlier successful send.
            if ( ! DateTime.MinValue.Equals(_alci.LastSent) ) // Useful for debugging
                pd.ApplicationDataFields.Add("TimeSpan", timeSinceLastSent.ToString());

            return true;
        }

        /// <summary>
        /// FileMode.Create truncates or creates the file. The layout mirrors the reader in
        /// loadAccumulatedLicenseCountInformation, so the two must change together.
        /// </summary>
        private void SerializeAccumulatedLicenseCountInformation()
        {
            using (Stream writeStream = File.Open(_alciFilePath, FileMode.Create))
            {
                BinaryWriter writer = new BinaryWriter(writeStream);

                writer.Write(this._alci.LastSent.ToBinary());
                writer.Write(this._alci.Incidents.Count);
                foreach (KeyValuePair<string, ApplicationLicenseUseInformation> assoc in this._alci.Incidents)
                {
                    writer.Write(assoc.Key);
                    writer.Write(assoc.Value.NumUses);
                    writer.Write(assoc.Value.TimesExceeded);
                }
                writer.Flush();
                writeStream.Close();
            }
        }

        public void PostUploadCallback(string status)
        {
            if (status.Equals(CommonMethods.RESULT_SUCCESS))
            {
                // On success the time is stamped and the incidents cleared, so the next report
                // covers only new incidents and waits a day. Other statuses keep everything for
                // the next attempt.
                _alci.LastSent = DateTime.UtcNow;
                _alci.Incidents.Clear();
                SerializeAccumulatedLicenseCountInformation();
            }
        }
    }

    /// <summary>
    /// Per-license record holding the limit given with the first incident and how many times it has
    /// been hit. GetObjectData and the deserialization constructor use the same name constants, so
    /// they must stay in step.
    /// </summary>
    [Serializable]
    class ApplicationLicenseUseInformation : ISerializable
    {
        private const string numUsesID = "NumUses";
        private const string timesExceededID = "TimesExceeded";

        private int _numUses;
        public int NumUses { get { return _numUses; } set { _numUses = value; } }

        private int _timesExceeded;
        public int TimesExceeded { get { return _timesExceeded; } set { _timesExceeded = value; } }

        // DESERIALIZATION
        public ApplicationLicenseUseInformation(SerializationInfo info, StreamingContext ctxt)
        {
            // Get the values from info and assign them to the appropriate properties
            _numUses = (int)info.GetValue(numUsesID, typeof(int));
            _timesExceeded = (int)info.GetValue(timesExceededID, typeof(int));
        }

        // USUAL
        public ApplicationLicenseUseInformation(int numUses)
        {
            // Creating an entry records the first exceedance, so TimesExceeded starts at 1.
            _numUses = numUses;
            _timesExceeded = 1;
        }

        // SERIALIZATION
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Serialize the object data
            info.AddValue(numUsesID, _numUses);
            info.AddValue(timesExceededID, _timesExceeded);
        }
    }

    /// <summary>
    /// LastSent stays DateTime.MinValue until a send succeeds. Incidents maps each license key to
    /// its record, and the dictionary is changed in place because the property has no setter.
    /// </summary>
    [Serializable]
    class AccumulatedLicenseCountInformation : ISerializable
    {
        [NonSerialized] private const string lastSentID = "LastSent";
        [NonSerialized] private const string incidentsID = "Incidents";

        private DateTime _lastSent;
        public DateTime LastSent { get { return _lastSent; } set { _lastSent = value; } }

        private Dictionary<string, ApplicationLicenseUseInformation> _incidents;
        public Dictionary<string, ApplicationLicenseUseInformation> Incidents { get { return _incidents; } }

        public AccumulatedLicenseCountInformation()
        {
            _lastSent = DateTime.MinValue;
            _incidents = new Dictionary<string, ApplicationLicenseUseInformation>();
        }

        // DESERIALIZATION
        public AccumulatedLicenseCountInformation(SerializationInfo info, StreamingContext ctxt)
        {
            // Get the values from info and assign them to the appropriate properties
            _lastSent = (DateTime)info.GetValue(lastSentID, typeof(DateTime));
            _incidents = (Dictionary<string, ApplicationLicenseUseInformation>)info.GetValue(incidentsID, typeof(Dictionary<string, ApplicationLicenseUseInformation>));
        }

        // SERIALIZATION
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Serialize the object data
            info.AddValue(lastSentID, _lastSent);
            info.AddValue(incidentsID, _incidents);
        }
    }
}
