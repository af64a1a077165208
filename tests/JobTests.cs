/*
 * Each test runs one plugin job against the Installation layout in the order the host uses:
 * SupplementData, then PostUploadCallback, then a new plugin instance that shows what was
 * remembered. The state a plugin keeps between instances decides whether it sends again, so each
 * test checks both the first message and the repeat that is dropped. AssertClientAndWebFields
 * holds the client, version, install and web fields that this layout yields. The task usage file
 * is read and written here with BinaryFormatter, so a test can move its last-sent time back.
 */
namespace STOPEPAsynchPlugin.Tests
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using Microsoft.Win32;
    using PEPAsynchCommon;
    using Xunit;

    /// <summary>
    /// One test a job, through the plugins as the host calls them
    /// </summary>
    public class JobTests : Installation
    {
        [Fact]
        public void CheckAccountingPluginSendsANewVersionOnce()
        {
            // Lines are separated by CRLF; STOAppId and TargetURL are expected back as the
            // application id and URL overrides.
            WriteDataFile("AccountingSettings.txt", "STOAppId=app-1\r\nTargetURL=https://pep.test/ws\r\n");
            CheckAccountingPlugin plugin = new CheckAccountingPlugin();
            PEPData pd = new PEPData();

            Assert.True(plugin.SupplementData(pd));
            Assert.Equal("app-1", pd.applicationIDOverride);
            Assert.Equal("https://pep.test/ws", pd.PEPURLOverride);
            AssertClientAndWebFields(pd);
            plugin.PostUploadCallback("UPLOAD_OK");
            // A new instance must see the version recorded by the successful upload and drop the
            // message.
            Assert.False(new CheckAccountingPlugin().SupplementData(new PEPData()));
        }

        [Fact]
        public void CheckEstimatingPluginSendsANewEditionOnce()
        {
            // The manifest value EST_APP_STANDARD supplies the Estimating version that is
            // reported.
            SetValue(ManifestKey, "EST_APP_STANDARD", "17.1.0 Est");
            CheckEstimatingPlugin plugin = new CheckEstimatingPlugin();
            PEPData pd = new PEPData();

            Assert.True(plugin.SupplementData(pd));
            Assert.Equal("17.1.0 Est", pd.CustomEnvironmentFields["EstimatingVersion"]);
            // The application id override expected for Estimating is this literal text.
            Assert.Equal("YOUR_APPLICATION_ID", pd.applicationIDOverride);
            AssertClientAndWebFields(pd);
            plugin.PostUploadCallback("UPLOAD_OK");
            Assert.False(new CheckEstimatingPlugin().SupplementData(new PEPData()));

            // A second edition with another version counts as new, so the next instance sends
            // again and reports "17.2.0 Est".
            SetValue(ManifestKey, "EST_APP_EXTENDED", "17.2.0 Est");
            pd = new PEPData();
            Assert.True(new CheckEstimatingPlugin().SupplementData(pd));
            Assert.Equal("17.2.0 Est", pd.CustomEnvironmentFields["EstimatingVersion"]);
        }

        [Fact]
        public void LicenseCountExceededSendsEachKeysIncidentsOnceADay()
        {
            // The first upload reports TIMEOUT, so its incident is not cleared and still counts in
            // the next message.
            LicenseCountExceeded first = new LicenseCountExceeded();
            Assert.True(first.SupplementData(new PEPData { Tag2 = "A1:5" }));
            first.PostUploadCallback("TIMEOUT");
            LicenseCountExceeded plugin = new LicenseCountExceeded();
            Assert.True(plugin.SupplementData(new PEPData { Tag2 = "A1:5" }));
            PEPData pd = new PEPData { Tag2 = "B2:3" };

            Assert.True(plugin.SupplementData(pd));
            // After two incidents tagged 5 for A1 and one tagged 3 for B2, A1 is expected as "5:2"
            // and B2 as "3:1".
            Assert.Equal("5:2", pd.ApplicationDataFields["A1"]);
            Assert.Equal("3:1", pd.ApplicationDataFields["B2"]);
            Assert.Equal("12345", pd.CustomEnvironmentFields["ClientId"]);
            // The plugin is expected to clear Tag2 on the message it sends.
            Assert.Null(pd.Tag2);

            plugin.PostUploadCallback("UPLOAD_OK");
            // After UPLOAD_OK, the same key on the same day is dropped.
            Assert.False(new LicenseCountExceeded().SupplementData(new PEPData { Tag2 = "A1:5" }));
        }

        [Fact]
        public void TaskUsageSendsTheCountsOnceTheIntervalHasPassed()
        {
            // Each use is counted in the task usage file but not sent while the send interval is
            // still running.
            Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = "Estimating:Bid" }));
            Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = "Estimating:Bid" }));
            Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = "Accounting:Post" }));
            AccumulatedTaskUsage usage = ReadTaskUsage();
            // The next send is expected between 9 and 19 days away.
            Assert.InRange(usage.DaysUntilNextSend, 9, 19);
            // Moving the last send 20 days back makes the interval pass without waiting.
            usage.LastSent = DateTime.Now.AddDays(-20);
            WriteTaskUsage(usage);

            TaskUsage plugin = new TaskUsage();
            PEPData pd = new PEPData { Tag2 = "Estimating:Bid" };
            Assert.True(plugin.SupplementData(pd));
            // Estimating:Bid is 3: the two earlier uses plus this message's own tag.
            Assert.Equal("3", pd.ApplicationDataFields["Estimating:Bid"]);
            Assert.Equal("1", pd.ApplicationDataFields["Accounting:Post"]);
            // TimeSpan is the time since the last send; a span of 20 days and some hours begins
            // "20.".
            Assert.StartsWith("20.", pd.ApplicationDataFields["TimeSpan"]);
            Assert.Equal("Server", pd.CustomEnvironmentFields["InstallType"]);

            plugin.PostUploadCallback("UPLOAD_OK");
            // After a successful upload the counts are cleared, and the next use starts a new
            // interval instead of sending.
            Assert.Empty(ReadTaskUsage().Uses);
            Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = "Estimating:Bid" }));
        }

        [Fact]
        public void SimpleMessagePluginSendsItsCommandWithClientAndWebFields()
        {
            // The constructor's text becomes the command id.
            SimpleMessagePlugin plugin = new SimpleMessagePlugin("STO Started");
            PEPData pd = new PEPData();

            Assert.Equal("STO Started", plugin.CommandID());
            Assert.True(plugin.SupplementData(pd));
            AssertClientAndWebFields(pd);

            // COM makes the plugin through its parameterless constructor; browser keys may hold
            // no default value.
            Registry.LocalMachine.OpenSubKey(@"Software\Clients\StartMenuInternet", true).DeleteValue("");
            Registry.LocalMachine.OpenSubKey(@"Software\Clients\StartMenuInternet\browser.exe\shell\open\command", true).DeleteValue("");
            pd = new PEPData();
            // The fields are filled the same way when the plugin is made without a command id.
            Assert.True(((SimpleMessagePlugin)Activator.CreateInstance(typeof(SimpleMessagePlugin))).SupplementData(pd));
            // With no default value under the browser keys, DefaultWebBrowser is expected empty
            // and the browser's version "Unknown".
            Assert.Equal(string.Empty, pd.CustomEnvironmentFields["DefaultWebBrowser"]);
            Assert.Equal("browser.exe: Unknown; ", pd.CustomEnvironmentFields["InstalledWebBrowsers"]);
        }

        /// <summary>
        /// These are the fields the Installation layout yields: ClientId is also
        /// SageIdentityCustomerID, and Version is the manifest's TS value.
        /// </summary>
        private static void AssertClientAndWebFields(PEPData pd)
        {
            Assert.Equal("12345", pd.CustomEnvironmentFields["ClientId"]);
            Assert.Equal("12345", pd.SageIdentityCustomerID);
            Assert.Equal("Smith and Sons", pd.CustomEnvironmentFields["ClientName"]);
            Assert.Equal("9.8.0 Acc update 2", pd.CustomEnvironmentFields["Version"]);
            Assert.Equal("Server", pd.CustomEnvironmentFields["InstallType"]);
            Assert.Equal("Not installed", pd.CustomEnvironmentFields["WebServer"]);
            Assert.Equal("Not found", pd.CustomEnvironmentFields["DefaultWebSite"]);
            Assert.Equal("browser.exe", pd.CustomEnvironmentFields["DefaultWebBrowser"]);
            Assert.Equal("browser.exe: 1.0.0.0; ", pd.CustomEnvironmentFields["InstalledWebBrowsers"]);
        }

        /// <summary>
        /// The task usage file holds one AccumulatedTaskUsage written with BinaryFormatter; a
        /// missing file throws here.
        /// </summary>
        private AccumulatedTaskUsage ReadTaskUsage()
        {
            using (Stream stream = File.OpenRead(Path.Combine(_dataDirectory, "WorkstationUsage.txt")))
            {
                return (AccumulatedTaskUsage)new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// File.Create replaces any earlier file, so the test's edited usage is the only content.
        /// </summary>
        private void WriteTaskUsage(AccumulatedTaskUsage usage)
        {
            using (Stream stream = File.Create(Path.Combine(_dataDirectory, "WorkstationUsage.txt")))
            {
                new BinaryFormatter().Serialize(stream, usage);
            }
        }
    }
}
