/*
 * Each test bends one part of the Installation layout and checks which way the plugins then go.
 * The cases are the opt-out preference, version matching, malformed tags, a task usage file
 * holding the wrong type, server against workstation identity, IIS site lookup and the web server
 * check. Several tests make two messages in a row, changing the layout between them to reach the
 * second branch. Intruder is the foreign type used in the task usage file test.
 */
namespace STOPEPAsynchPlugin.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using System.Threading;
    using PEPAsynchCommon;
    using Xunit;

    /// <summary>
    /// The rules, branches and error paths that the jobs rest on
    /// </summary>
    public class RuleTests : Installation
    {
        [Fact]
        public void TheOptOutPreferenceDropsEveryPluginsMessage()
        {
            SetValue(ManifestKey, "EST_APP_STANDARD", "17.1.0 Est");
            // The value has spaces around it and is still expected to opt out, and no plugin may
            // write a file while opted out.
            SetValue(@"SOFTWARE\tsxCore\TSPref", "PEPOptOut", " Decline ");

            Assert.False(new CheckAccountingPlugin().SupplementData(new PEPData()));
            Assert.False(new CheckEstimatingPlugin().SupplementData(new PEPData()));
            Assert.False(new LicenseCountExceeded().SupplementData(new PEPData { Tag2 = "A1:5" }));
            Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = "Estimating:Bid" }));
            Assert.False(new SimpleMessagePlugin("STO Started").SupplementData(new PEPData()));
            Assert.Empty(Directory.GetFiles(_dataDirectory));
        }

        /// <summary>
        /// Only the exact manifest version "9.8.0 Acc update 2" is dropped; a different update,
        /// product or version number is sent.
        /// </summary>
        [Theory]
        [InlineData("9.8.0 Acc update 2", false)]
        [InlineData("9.8.0 Acc update 1", true)]
        [InlineData("9.8.0 DM update 2", true)]
        [InlineData("9.7.0 Acc update 4", true)]
        public void CheckAccountingPluginSendsOnlyAnotherVersion(string reported, bool sent)
        {
            // The settings file holds just the last reported version, with no application id or
            // URL.
            WriteDataFile("AccountingSettings.txt", "CurrentSTOAccountingVersion=" + reported);

            Assert.Equal(sent, new CheckAccountingPlugin().SupplementData(new PEPData()));
        }

        [Fact]
        public void AMissingOrMalformedTagIsDroppedWithoutCounting()
        {
            // A missing tag, one with no colon and one with two colons are each dropped by both
            // plugins.
            foreach (string tag in new[] { null, "Estimating", "Estimating:Bid:Extra" })
            {
                Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = tag }));
                Assert.False(new LicenseCountExceeded().SupplementData(new PEPData { Tag2 = tag }));
            }
            // Neither the task usage file nor the .alc file may exist afterward, so nothing was
            // counted.
            Assert.False(File.Exists(Path.Combine(_dataDirectory, "WorkstationUsage.txt")));
            Assert.False(File.Exists(Path.Combine(_dataDirectory, "F3E5C60B2DC040a5B2632A56A8BDB57D.alc")));
        }

        [Fact]
        public void ATaskFileWithAnotherTypeIsNotRead()
        {
            // The file is written with a type other than AccumulatedTaskUsage.
            string path = Path.Combine(_dataDirectory, "WorkstationUsage.txt");
            using (Stream stream = File.Create(path))
            {
                new BinaryFormatter().Serialize(stream, new Intruder());
            }
            byte[] written = File.ReadAllBytes(path);

            // TaskUsage must drop the message without building an Intruder and without rewriting
            // the file, so the bytes stay as written.
            Assert.False(new TaskUsage().SupplementData(new PEPData { Tag2 = "Estimating:Bid" }));
            Assert.False(Intruder.Made);
            Assert.Equal(written, File.ReadAllBytes(path));
        }

        [Fact]
        public void AServerReadsTheRegistryAndAWorkstationReadsItsActivationFile()
        {
            // A server whose install key names no current version falls back to the installed version.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AccountingKey, true))
            {
                // With no CurrentVersion, the client number is expected from the subkey named by
                // the manifest version, giving 777.
                key.DeleteValue("CurrentVersion");
                key.CreateSubKey("9.8.0 Acc update 2").SetValue("ClientNumber", "777");
            }
            PEPData pd = new PEPData();
            Assert.True(new SimpleMessagePlugin("STO Started").SupplementData(pd));
            Assert.Equal("777", pd.CustomEnvironmentFields["ClientId"]);
            Assert.Equal("Server", pd.CustomEnvironmentFields["InstallType"]);

            // Moving LocalAppDataDirectory away from AppDataDirectory makes this a workstation,
            // and the activation file under AppDataDirectory\Accounting\WinInst then supplies
            // ClientNumber and RegistrationName.
            SetValue(OfficeKey, "LocalAppDataDirectory", Path.Combine(_root, "local"));
            string winInst = Directory.CreateDirectory(Path.Combine(_dataDirectory, "Accounting", "WinInst")).FullName;
            File.WriteAllText(Path.Combine(winInst, "AccActivation.xml"),
                "<Configuration><RegistrationName>Jones Ltd</RegistrationName><ClientNumber>4242</ClientNumber></Configuration>");
            pd = new PEPData();
            Assert.True(new SimpleMessagePlugin("STO Started").SupplementData(pd));
            Assert.Equal("4242", pd.CustomEnvironmentFields["ClientId"]);
            Assert.Equal("Jones Ltd", pd.CustomEnvironmentFields["ClientName"]);
            // On a workstation the manifest version is expected as the product key.
            Assert.Equal("9.8.0 Acc update 2", pd.SageIdentityProductKey);
            Assert.Equal("Client", pd.CustomEnvironmentFields["InstallType"]);
        }

        [Fact]
        public void IisSitesComeFromItsConfigurationWhenItsLibraryLoads()
        {
            // Creating the config folder under SystemRoot makes IIS's configuration file path
            // exist; Parent gives the inetsrv folder.
            string inetsrv = Directory.CreateDirectory(Path.Combine(_root, "Windows", "system32", "inetsrv", "config")).Parent.FullName;
            File.WriteAllText(Path.Combine(inetsrv, "config", "applicationHost.config"),
                "<configuration><system.applicationHost><sites>" +
                "<site name=\"Default Web Site\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"C:\\inetpub\\wwwroot\" /></application></site>" +
                "<site name=\"Jobs\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"D:\\jobs\" /></application></site>" +
                "</sites></system.applicationHost></configuration>");
            // The configuration file alone is not enough, and OtherWebSites stays "Not found".
            PEPData pd = new PEPData();
            Assert.True(new SimpleMessagePlugin("STO Started").SupplementData(pd));
            Assert.Equal("Not found", pd.CustomEnvironmentFields["OtherWebSites"]);

            // Once a file named as IIS's management library sits in inetsrv, the sites are read.
            // "Default Web Site" is expected as the default site and each other site as "Name:
            // ..., Path: ...;".
            File.WriteAllText(Path.Combine(inetsrv, "Microsoft.Web.Administration.dll"), "library");
            pd = new PEPData();
            Assert.True(new SimpleMessagePlugin("STO Started").SupplementData(pd));
            Assert.Equal("Name: Default Web Site, Path: C:\\inetpub\\wwwroot", pd.CustomEnvironmentFields["DefaultWebSite"]);
            Assert.Equal("Name: Jobs, Path: D:\\jobs;", pd.CustomEnvironmentFields["OtherWebSites"]);
        }

        [Fact]
        public void TheWebServerIsTheOneThatAnswersOnThisComputer()
        {
            // A port of 0 picks a free loopback port, which COMPUTERNAME then names.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread server = new Thread(() =>
            {
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nServer: TestServer/1.0\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                // The thread accepts two connections and answers each with the same response,
                // whose Server header is what the plugin is expected to report.
                for (int i = 0; i < 2; ++i)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        // One read takes the request, up to 4096 bytes, without parsing it.
                        stream.Read(new byte[4096], 0, 4096);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            });
            server.Start();
            Environment.SetEnvironmentVariable("COMPUTERNAME", "localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port);

            PEPData pd = new PEPData();
            Assert.True(new SimpleMessagePlugin("STO Started").SupplementData(pd));
            // Join's five-second limit keeps the test from waiting forever if fewer than two
            // connections arrive.
            server.Join(5000);
            listener.Stop();
            Assert.Equal("TestServer/1.0", pd.CustomEnvironmentFields["WebServer"]);
        }

        /// <summary>
        /// A type that the task file must not hold; it notes when it is made from a file.
        /// </summary>
        [Serializable]
        private class Intruder : ISerializable
        {
            /// <summary>
            /// Static, so it can be checked after the deserializer has made and discarded an
            /// instance.
            /// </summary>
            public static bool Made;

            public Intruder()
            {
            }

            /// <summary>
            /// BinaryFormatter calls this constructor for ISerializable types when it rebuilds one
            /// from a stream.
            /// </summary>
            private Intruder(SerializationInfo info, StreamingContext context)
            {
                Made = true;
            }

            /// <summary>
            /// Nothing is added, so only the type's name goes into the stream.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
            }
        }
    }
}
