// The tests share the registry, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace STOPEPAsynchPlugin.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Microsoft.Win32;

    /// <summary>
    /// Lays out one server installation for each test, in the registry and a temporary folder,
    /// and removes it afterwards.
    /// </summary>
    public abstract class Installation : IDisposable
    {
        /// <summary>
        /// The registry keys that the suite's settings live under; tests add or change values here
        /// to steer the plugins.
        /// </summary>
        protected const string OfficeKey = @"SOFTWARE\Sage\Timberline\Office";
        protected const string ManifestKey = @"SOFTWARE\ProductManifest\Timberline Office\1.0";
        protected const string AccountingKey = @"SOFTWARE\Timberline\OfficeInstalls\Accounting";

        /// <summary>
        /// Every key the layout writes falls under one of these, so deleting them whole leaves no
        /// value behind; registry paths ignore case, so "Software" and "SOFTWARE" name the same
        /// key.
        /// </summary>
        private static readonly string[] _topKeys =
        {
            @"SOFTWARE\Sage", @"SOFTWARE\ProductManifest", @"SOFTWARE\Timberline", @"SOFTWARE\tsxCore", @"Software\Clients"
        };

        protected readonly string _root;
        protected readonly string _dataDirectory;
        protected readonly string _tsCommon;

        /// <summary>
        /// Old keys are removed first so that values left by an earlier test that failed before
        /// Dispose cannot leak in.
        /// </summary>
        protected Installation()
        {
            RemoveKeys();
            // A GUID in the folder name gives each test its own folder under the temporary path.
            _root = Path.Combine(Path.GetTempPath(), "pep-" + Guid.NewGuid().ToString("N"));
            _dataDirectory = Directory.CreateDirectory(Path.Combine(_root, "data")).FullName;
            string shared = Directory.CreateDirectory(Path.Combine(_root, "shared")).FullName;
            // Any file with a file version serves as the suite's library: this one's is 1.0.0.0.
            _tsCommon = Path.Combine(shared, "tsCommon.dll");
            File.Copy(typeof(CheckAccountingPlugin).Assembly.Location, _tsCommon);

            // With both data directories the same, JobTests' shared assertions expect InstallType
            // "Server"; RuleTests points LocalAppDataDirectory elsewhere to lay out a workstation.
            SetValue(OfficeKey, "AppDataDirectory", _dataDirectory);
            SetValue(OfficeKey, "LocalAppDataDirectory", _dataDirectory);
            SetValue(OfficeKey, "Shared Directory", shared);
            SetValue(ManifestKey, "TS", "9.8.0 Acc update 2");
            SetValue(AccountingKey, "CurrentVersion", "9.8");
            // The "&" in the registration name is expected back as "Smith and Sons" in ClientName.
            SetValue(AccountingKey + @"\9.8", "ClientNumber", "12345");
            SetValue(AccountingKey + @"\9.8", "RegistrationName", "Smith & Sons");
            SetValue(@"SOFTWARE\Sage\PEP", "PEPWSMessageDirectory", _dataDirectory);
            SetValue(@"Software\Clients\StartMenuInternet", "", "browser.exe");
            SetValue(@"Software\Clients\StartMenuInternet\browser.exe\shell\open\command", "", "\"" + _tsCommon + "\"");

            // COMPUTERNAME names a loopback port with no listener, so the plugins' web server
            // check is expected to give "Not installed"; RuleTests replaces it with a live port.
            Environment.SetEnvironmentVariable("COMPUTERNAME", "localhost:" + ClosedPort());
            // SystemRoot points at a folder that holds nothing until a test creates it, so there
            // is no IIS configuration file and DefaultWebSite is expected as "Not found".
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(_root, "Windows"));
        }

        /// <summary>
        /// The environment variables are not restored here; each test's constructor sets them
        /// again.
        /// </summary>
        public void Dispose()
        {
            RemoveKeys();
            // The recursive delete removes the data folder and the copied library with it.
            Directory.Delete(_root, true);
        }

        protected static void SetValue(string keyPath, string name, string value)
        {
            // CreateSubKey creates any missing keys along the path and opens the key for writing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        protected static void RemoveKeys()
        {
            foreach (string key in _topKeys)
            {
                // Passing false makes a missing key no error, so this works on a clean machine as
                // well.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        /// <summary>
        /// A loopback port on which nothing listens
        /// </summary>
        protected static int ClosedPort()
        {
            // Port 0 lets the system pick a free port; stopping the listener again leaves that
            // port with nothing listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The data directory is also AppDataDirectory, LocalAppDataDirectory and
        /// PEPWSMessageDirectory, where the plugins read their settings files.
        /// </summary>
        protected void WriteDataFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(_dataDirectory, name), text);
        }
    }
}
