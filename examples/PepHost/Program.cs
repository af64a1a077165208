/*
 * Runs one plugin from the command line the way the message host would, so that its output can be
 * inspected by hand. Main picks the plugin through CreatePlugin and gives it a fresh message whose
 * Tag2 is the TAG argument. It prints what SupplementData filled in, with PrintFields listing each
 * dictionary. It calls PostUploadCallback with STATUS only when SupplementData returned true. The
 * exit code is 2 for too few arguments or an unknown plugin name, and 0 otherwise.
 */
namespace PepHost
{
    using System;
    using System.Collections.Generic;
    using PEPAsynchCommon;
    using STOPEPAsynchPlugin;

    /// <summary>
    /// Does the message host's part for one message: creates a plugin, lets it fill the message,
    /// prints the message and, where the plugin kept it, reports the upload's status back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // PLUGIN and TAG are required and STATUS is optional, so one argument or none is a
            // usage error.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PepHost.exe PLUGIN TAG [STATUS]");
                Console.Error.WriteLine("  PLUGIN: CheckAccountingPlugin, CheckEstimatingPlugin, LicenseCountExceeded, TaskUsage or SimpleMessagePlugin");
                Console.Error.WriteLine("  TAG: the message's Tag2, or SimpleMessagePlugin's command id");
                Console.Error.WriteLine("  STATUS: what the upload reports (default UPLOAD_OK)");
                return 2;
            }

            // TAG goes to CreatePlugin as well because SimpleMessagePlugin takes it as its command
            // id; the other plugins are made without it.
            IPEPAsynchronousPluginInterface plugin = CreatePlugin(args[0], args[1]);
            if (plugin == null)
            {
                Console.Error.WriteLine("unknown plugin: " + args[0]);
                return 2;
            }
            // For example, "PepHost.exe LicenseCountExceeded A1:5 TIMEOUT" reports TIMEOUT, and
            // leaving STATUS off reports UPLOAD_OK.
            string status = args.Length > 2 ? args[2] : "UPLOAD_OK";

            Console.WriteLine("CommandID: " + plugin.CommandID());
            Console.WriteLine("ApplicationID: " + plugin.ApplicationID());

            PEPData pd = new PEPData();
            // Tag2 is set for every plugin, including SimpleMessagePlugin, which already received
            // the same text as its command id.
            pd.Tag2 = args[1];
            bool send = plugin.SupplementData(pd);

            Console.WriteLine("SupplementData: " + send);
            Console.WriteLine("applicationIDOverride: " + pd.applicationIDOverride);
            Console.WriteLine("PEPURLOverride: " + pd.PEPURLOverride);
            Console.WriteLine("SageIdentityAtlasID: " + pd.SageIdentityAtlasID);
            Console.WriteLine("SageIdentityCustomerID: " + pd.SageIdentityCustomerID);
            Console.WriteLine("SageIdentityUserID: " + pd.SageIdentityUserID);
            Console.WriteLine("SageIdentityProductKey: " + pd.SageIdentityProductKey);
            PrintFields("CustomEnvironmentFields", pd.CustomEnvironmentFields);
            PrintFields("ApplicationDataFields", pd.ApplicationDataFields);
            Console.WriteLine("Tag2: " + pd.Tag2);

            // A false result means the message is dropped and never uploaded, so no upload status
            // is reported back for it.
            if (send)
            {
                plugin.PostUploadCallback(status);
                Console.WriteLine("PostUploadCallback: " + status);
            }
            return 0;
        }

        private static IPEPAsynchronousPluginInterface CreatePlugin(string name, string tag)
        {
            // A C# switch on a string compares ordinally, so the names must match exactly,
            // including case.
            switch (name)
            {
                case "CheckAccountingPlugin":
                    return new CheckAccountingPlugin();
                case "CheckEstimatingPlugin":
                    return new CheckEstimatingPlugin();
                case "LicenseCountExceeded":
                    return new LicenseCountExceeded();
                case "TaskUsage":
                    return new TaskUsage();
                case "SimpleMessagePlugin":
                    return new SimpleMessagePlugin(tag);
                default:
                    return null;
            }
        }

        private static void PrintFields(string title, Dictionary<string, string> fields)
        {
            // A null dictionary prints "(none)" after the title, while an empty one prints the
            // bare title with no entries below it.
            Console.WriteLine(title + ":" + (fields == null ? " (none)" : string.Empty));
            if (fields != null)
            {
                foreach (KeyValuePair<string, string> field in fields)
                {
                    Console.WriteLine("  " + field.Key + " = " + field.Value);
                }
            }
        }
    }
}
