/*
 * Counts how often each application task is reported and periodically releases those counts for
 * upload through the asynchronous plugin interface. SupplementData reloads the counts from a
 * binary file on every call, increments the entry parsed from the incoming tag, and saves the
 * file. It fills the outgoing data only once the randomized waiting period since the last send has
 * passed. After a successful upload, PostUploadCallback clears the counts, restarts the wait and
 * saves again; it relies on SupplementData having already loaded the counts and set the file path.
 * Reading the file goes through a binder that rejects any type outside a fixed list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Security;
using System.Resources;
using System.Text.RegularExpressions;


namespace STOPEPAsynchPlugin
{
    /// <summary>
    /// ClassInterfaceType.None exposes the class to COM only through the interfaces it implements.
    /// </summary>
    [
        ProgId("Sage.STOPEPAsynchPlugin.TaskUsage"),
        GuidAttribute("849DEA1C-0B0A-4721-86D9-0DC9A00DFD87"),
        ClassInterface(ClassInterfaceType.None),
        ComVisible(true)
    ]
    public class TaskUsage : PEPAsynchCommon.IPEPAsynchronousPluginInterface
    {
        AccumulatedTaskUsage _atu;
        string _atuFilePath;

        /// <summary>
        /// Any failure while reading or deserializing sets the accumulator to null, which
        /// SupplementData treats as a reason to abort. An empty storage directory leaves both
        /// fields unchanged.
        /// </summary>
        void loadAccumulatedTaskUsage()
        {
            try
            {
                String plugindir = CommonMethods.GetPluginDataStorageDirectory();

                if (!String.IsNullOrEmpty(plugindir))
                {
                    _atuFilePath = Path.Combine(plugindir, Resources.TaskUsageFile);
                    if (System.IO.File.Exists(_atuFilePath))
                    {
                        using (Stream fs = System.IO.File.Open(_atuFilePath, FileMode.Open))
                        {
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            // Every type named in the stream is checked by the binder before the
                            // object graph is built.
                            bFormatter.Binder = new TaskUsageSerializationBinder();
                            _atu = (AccumulatedTaskUsage)bFormatter.Deserialize(fs);
                            fs.Close();
                        }
                    }
                    else
                    {
                        _atu = new AccumulatedTaskUsage();
                    }
                }
            }
            catch (Exception)
            {
                _atu = null;
            }
        }

        #region IPEPAsynchronousPluginInterface Members

        public bool Enabled()
        {
            return !CommonMethods.GetCustomerOptOut();
        }

        public string CommandID()
        {
            return "STO TaskUsage";
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        public bool SupplementData(PEPAsynchCommon.PEPData pd)
        {
            if (!this.Enabled())
            {
                return false;
            }

            loadAccumulatedTaskUsage();


            if (_atu == null)
            {
                return false; //abort task
            }

            if (String.IsNullOrEmpty(pd.Tag2))
            {
                return false;
            }

            string task = pd.Tag2;
            // The tag must hold exactly one colon, as in app:task. Both a tag without a colon and
            // one like a:b:c are rejected.
            string[] splitTask = task.Split(':');



            if (splitTask.Length != 2)
            {
                return false;
            }

            // Each part is XML-escaped and then stripped, so the stored keys and the later
            // app:task field names use the cleaned text.
            TaskIdentifier taskUsed = new TaskIdentifier(CommonMethods.StripProblemSubstrings(SecurityElement.Escape(splitTask[0])),
                                                     CommonMethods.StripProblemSubstrings(SecurityElement.Escape(splitTask[1])));

            if (_atu.Uses.ContainsKey(taskUsed))
            {
                _atu.Uses[taskUsed] += 1;
            }
            else
            {
                _atu.Uses.Add(taskUsed, 1);
            }

            // The first recorded use starts the waiting period, so nothing is sent until
            // DaysUntilNextSend days after that first use.
            if (_atu.LastSent.Equals(DateTime.MinValue))
            {
                _atu.LastSent = DateTime.Now;

            }

            // Saved before the send check, so the increment persists even when this call returns
            // false.
            SerializeTaskUsage();

            pd.Tag2 = null;

            TimeSpan timeSinceLastSent = DateTime.Now - _atu.LastSent;
            // Only whole elapsed days count. With DaysUntilNextSend at 17, a gap of 16 days and 23
            // hours still returns false.
            if (timeSinceLastSent.Days < _atu.DaysUntilNextSend)
            {
                return false;
            }
            
            if (pd.ApplicationDataFields == null)
            {
                pd.ApplicationDataFields = new Dictionary<string, string>();
            }

            foreach (KeyValuePair<TaskIdentifier, int> task_record in _atu.Uses)
            {
                // Adds one field per task, with its count as text, for example Editor:Print mapped
                // to 3.
                pd.ApplicationDataFields.Add(task_record.Key.Application + ":" + task_record.Key.Task,
                                             task_record.Value.ToString());
            }

            if (!TimeSpan.MinValue.Equals(_atu.LastSent))
            {
                pd.ApplicationDataFields.Add("TimeSpan", timeSinceLastSent.ToString());
            }
            
            CommonMethods.GetClientAndInstallationInfo(pd);

            return true; //let it through!

        }

        private void SerializeTaskUsage()
        {
            // FileMode.Create overwrites the whole file. The path comes from the last load, so
            // this must follow loadAccumulatedTaskUsage.
            using (Stream fs = System.IO.File.Open(_atuFilePath, FileMode.Create))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bFormatter.Serialize(fs, _atu);
                fs.Close();
            }
        }

        public void PostUploadCallback(string status)
        {
            // Only a success status resets anything. On any other status the counts and LastSent
            // stay as they are, so the next SupplementData call sends them again.
            if (status.Equals(CommonMethods.RESULT_SUCCESS))
            {
                _atu.LastSent = DateTime.Now;
                _atu.Uses.Clear();
                // Chooses a new wait of 15 to 19 days minus the current day-of-week number, giving
                // a range of 9 to 19 days.
                _atu.ResetDaysUntilNextSend();
                SerializeTaskUsage();
            }
        }

        #endregion
    }

    /// <summary>
    /// Restricts reading of the task usage file to the types it is made of
    /// </summary>
    sealed class TaskUsageSerializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Entries are type names with the assembly parts removed, so they match whatever assembly
        /// versions appear in the file.
        /// </summary>
        private static readonly string[] allowedTypes = new string[]
        {
            "STOPEPAsynchPlugin.AccumulatedTaskUsage",
            "STOPEPAsynchPlugin.TaskIdentifier",
            "System.Collections.Generic.Dictionary`2[[STOPEPAsynchPlugin.TaskIdentifier][System.Int32]]",
            "System.Collections.Generic.GenericEqualityComparer`1[[STOPEPAsynchPlugin.TaskIdentifier]]",
            "System.Collections.Generic.KeyValuePair`2[[STOPEPAsynchPlugin.TaskIdentifier][System.Int32]]",
            "System.Collections.Generic.KeyValuePair`2[[STOPEPAsynchPlugin.TaskIdentifier][System.Int32]][]",
            "System.DateTime",
            "System.Int32"
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            //drop the assembly qualifications of generic arguments
            string plainName = Regex.Replace(typeName ?? string.Empty, @",[^\[\]]*", string.Empty);
            // A name such as Dictionary`2[[STOPEPAsynchPlugin.TaskIdentifier,
            // SomeAssembly],[System.Int32, mscorlib]] reduces to
            // Dictionary`2[[STOPEPAsynchPlugin.TaskIdentifier][System.Int32]], because each comma
            // and the text up to the next bracket is removed.
            if (Array.IndexOf(allowedTypes, plainName) < 0)
            {
                throw new System.Runtime.Serialization.SerializationException("Unexpected type in task usage file: " + typeName);
            }
            // Returning null lets the formatter resolve an allowed type in its usual way.
            return null;
        }
    }
}
