/*
 * Runs the adapter through its launcher interfaces against real App Paths entries under KXPert.exe
 * in HKLM and a temporary install folder. The constructor clears that key tree and copies
 * KXpert.exe from the test output folder into a fresh folder, and Dispose removes both, so each
 * test sees only the products it installs. Install writes one subkey per product and, unless told
 * not to, a content folder of the same name. Describe and Values parse the returned XML and read
 * its attribute values. Run executes and then waits for the log that the copied KXpert.exe writes
 * with its own command line.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using QAITBase;
using Xunit;

namespace KXAdapter.Tests
{
    // Calls the adapter as the launcher does, on App Paths keys and install folders made here.
    public class KXAdapterClassTests : IDisposable
    {
        private const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths\KXPert.exe";
        private const string AdapterGUID = "e4d6d8e2-e4f4-4a1b-b40c-1d7c51acc8d6";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "kx-" + Guid.NewGuid());
        private readonly KXAdapterClass adapter = new KXAdapterClass();

        public KXAdapterClassTests()
        {
            // Passing false lets this succeed when the key is absent, and it removes keys left
            // behind by a run that never reached Dispose.
            Registry.LocalMachine.DeleteSubKeyTree(AppPaths, false);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KXpert.exe"), Path.Combine(folder, "KXpert.exe"));
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(AppPaths, false);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Name is the subkey, such as ORADM. A null path or version leaves that value unset, and
        /// content false leaves the product in the registry with no folder on disk.
        /// </summary>
        private void Install(string name, string path, string version, bool content = true)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AppPaths + "\\" + name))
            {
                if (path != null) key.SetValue("Path", path);
                if (version != null) key.SetValue("Version", version);
            }
            if (content) Directory.CreateDirectory(Path.Combine(folder, name));
        }

        private XmlDocument Describe()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(((IQAITAdapter)adapter).Describe());
            return doc;
        }

        /// <summary>
        /// Returns the value of each matching node in document order, which for attribute paths is
        /// the attribute text.
        /// </summary>
        private static string[] Values(XmlNode node, string xpath)
        {
            return node.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToArray();
        }

        // Runs Execute and returns the line that the viewer stand-in was opened with.
        private string Run(string platform, string program, string feature, string boulderText, string commandLine)
        {
            Params p = new Params { PlatformCode = platform, ProgramName = program, FeatureName = feature, CommandLine = commandLine };
            if (boulderText != null)
            {
                p.BoulderPath = Path.Combine(folder, "boulder.txt");
                File.WriteAllText(p.BoulderPath, boulderText);
            }
            Assert.Equal(ExecuteResult.erExecuted, ((IQAITAdapter)adapter).Execute(p));
            string log = Path.Combine(folder, "KXpert.log");
            // Polls up to 100 times at 100 ms, about ten seconds, because the viewer runs as its
            // own process; if no log appears, ReadAllText throws and the test fails.
            for (int i = 0; i < 100 && !(File.Exists(log) && new FileInfo(log).Length > 0); i++) Thread.Sleep(100);
            return File.ReadAllText(log).Trim();
        }

        [Fact]
        public void Describe_ListsOnlyInstalledProducts()
        {
            Install("ORADM", folder, "4.1");
            Install("DB2", folder, "2.5.3");
            // SS gets no content folder, so the assertion below expects no MSS platform at all.
            Install("SS", folder, "1.0", content: false);
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Example Vendor\KX", "KXlog.csl");
            // The log length is taken beforehand so that the check at the end sees only what this
            // Describe call appended.
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;

            XmlDocument doc = Describe();

            Assert.Equal(new[] { "ORA", "UDB", "ZOS" }, Values(doc, "/AdapterDescribe/Platform/@code"));
            Assert.Equal(new[] { "kxoraadm" }, Values(doc, "//Platform[@code='ORA']/Program/@name"));
            Assert.Equal(new[] { "4.1" }, Values(doc, "//Program[@name='kxoraadm']/@version"));
            // One DB2 key yields kxdb2 under both UDB and ZOS, each with the registry version.
            Assert.Equal(new[] { "2.5.3", "2.5.3" }, Values(doc, "//Platform[@code='UDB' or @code='ZOS']/Program[@name='kxdb2']/@version"));
            foreach (XmlElement program in doc.SelectNodes("//Program"))
            {
                Assert.Equal(folder, program.GetAttribute("installationLocation"));
                Assert.Equal("loUnlicensed", program.GetAttribute("licenseType"));
                Assert.Equal(new[] { "Launch", "instantmessage", "topic" }, Values(program, "Feature/@name"));
                Assert.Equal(new[] { AdapterGUID, AdapterGUID, AdapterGUID }, Values(program, "Feature/@adapterGUID"));
                Assert.Equal(new[] { "loUnlicensed", "loUnlicensed", "loUnlicensed" }, Values(program, "Feature/@licensed"));
            }
            Assert.Contains("Enter Describe", File.ReadAllText(log).Substring((int)logged));
        }

        [Fact]
        public void Execute_StartsViewerAtTopic_OrReportsProductNotInstalled()
        {
            Install("PLSQL", folder, "1.0");

            // PLSQL maps to plsql.rev, and the topic value from the command line query becomes the
            // -t switch in upper case.
            Assert.Equal("plsql.rev -t DBMS_OUTPUT", Run("ORA", "kxplsql", "topic", null, "kx:open?db=ora&topic=dbms_output"));
            // Only PLSQL is installed here, so kxoraadm is expected to come back as no longer
            // installed.
            Params missing = new Params { PlatformCode = "ORA", ProgramName = "kxoraadm", FeatureName = "topic", CommandLine = "topic=x" };
            Assert.Equal(ExecuteResult.erProgramNoLongerInstalled, ((IQAITAdapter)adapter).Execute(missing));
        }

        [Fact]
        public void EnterLicense_IsRefused()
        {
            Install("PLSQL", folder, "1.0");
            Program program = new Program("kxplsql", new Version(1, 0)) { DisplayName = "PL/SQL", InstallationLocation = folder };

            Licensing details;
            Assert.Equal(EnterLicenseResult.eleInvalidKey, ((IQAITLicense2)adapter).EnterLicense(program, "ANY-KEY", "site", out details));
            // The adapter is expected to leave details null when the key is refused.
            Assert.Null(details);
        }

        /// <summary>
        /// An instantmessage feature takes its switch from the boulder entry filename and ignores
        /// the command line; a Launch feature, or a topic feature with an empty topic, gives just
        /// the content file.
        /// </summary>
        [Theory]
        [InlineData("MSS", "kxmss", "instantmessage", "filename=ora-01555", "other=x", "ss.rev -m ORA-01555")]
        [InlineData("ZOS", "kxdb2", "Launch", null, "topic=x", "db2zos.rev")]
        [InlineData("UDB", "kxdb2", "topic", null, "topic=", "db2udb.rev")]
        public void Execute_PassesContentFileAndSwitch(string platform, string program, string feature, string boulderText, string commandLine, string expected)
        {
            Install("SS", folder, "1.0");
            Install("DB2", folder, "1.0");

            Assert.Equal(expected, Run(platform, program, feature, boulderText, commandLine));
        }

        [Fact]
        public void Describe_FindsFolderThroughParentDefaultOrViewerPath_AndVersionZeroWhenMissing()
        {
            // ORADM has neither Path nor Version, so its location is expected to come from this
            // parent default value and its version to read as 0.0.
            using (RegistryKey parent = Registry.LocalMachine.CreateSubKey(AppPaths))
                parent.SetValue(string.Empty, folder);
            Install("ORADM", null, null);
            // This Path names the executable itself, and the expected location is the folder that
            // holds it.
            Install("PLSQL", Path.Combine(folder, "KXpert.exe"), "2.0");
            // Mono's registry keeps each key that is opened and not closed in this table.
            IDictionary openKeys = (IDictionary)typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler").GetField("key_to_handler", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Comparing this count after Describe checks that every registry key the adapter opens
            // is closed again.
            int opened = openKeys.Count;

            XmlDocument doc = Describe();

            Assert.Equal(new[] { folder }, Values(doc, "//Program[@name='kxoraadm']/@installationLocation"));
            Assert.Equal(new[] { "0.0" }, Values(doc, "//Program[@name='kxoraadm']/@version"));
            Assert.Equal(new[] { folder }, Values(doc, "//Program[@name='kxplsql']/@installationLocation"));
            Assert.Equal(opened, openKeys.Count);
        }
    }
}
