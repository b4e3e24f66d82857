/*
 * Exercises the landscape processor through its static calls: getXMLLocation lists the files to
 * read, loadConfig reads them and returns an entry count or -1 with a message, and getIniValues
 * copies one entry's parameters into fixed ASCII buffers or returns -1 with an error text. Each
 * test gets a fresh temp folder and a GUID registry prefix; the constructor steers file lookup
 * into that folder through two environment variables, and Dispose restores them and deletes the
 * keys and folder. Loads are checked through their last entries, addressed back from the returned
 * count.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using SAP.Middleware.Connector;
using Xunit;

// The processor keeps its state in static fields and reads process-wide variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Connector.Tests
{
    public class SAPUILandscapeXMLProcessorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes its landscape files
        /// into its own folder, which Dispose deletes recursively.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string guid = Guid.NewGuid().ToString();
        /// <summary>
        /// The prior values are captured before the constructor changes them, so Dispose can put
        /// the process environment back as it was found.
        /// </summary>
        private readonly string oldFile = Environment.GetEnvironmentVariable("SAPLOGON_LSXML_FILE");
        private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SAPUILandscapeXMLProcessorTests()
        {
            // With the file variable cleared, lookup falls to the application data folder and the
            // registry unless a test sets it; the config folder points into dir, so the registry
            // test can place its local file where that lookup finds it.
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", null);
            // Mono's application data folder
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", oldFile);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            // Passing false makes deletion a no-op when a test wrote no keys under its prefix,
            // which most tests don't.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\" + guid, false);
            Registry.LocalMachine.DeleteSubKeyTree("Software\\" + guid, false);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// SetOption appends its key path directly to this string, so the trailing backslash is
        /// needed; the GUID keeps each test's keys apart.
        /// </summary>
        private string Prefix
        {
            get { return "Software\\" + guid + "\\"; }
        }

        /// <summary>
        /// Creates any subfolders in name first, so names such as inc/second.xml work; the returned
        /// full path is what assertions and Include urls compare against.
        /// </summary>
        private string Write(string name, string body)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Landscape>" + body + "</Landscape>");
            return path;
        }

        /// <summary>
        /// Creates the options key under the prefix if needed, and disposing releases the handle
        /// once the value is set.
        /// </summary>
        private static void SetOption(RegistryKey hive, string prefix, string name, string value)
        {
            using (RegistryKey key = hive.CreateSubKey(prefix + "SAP\\SAPLogon\\Options"))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Naming one uniquely named file makes it, per TheVariableNamesAFolderOrAFile, the only
        /// file read; the location text is discarded and callers get only the entry count.
        /// </summary>
        private int Load(string body)
        {
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", Write(Guid.NewGuid() + ".xml", body));
            return SAPUILandscapeXMLProcessor.loadConfig(Prefix, new StringBuilder());
        }

        // name, host, sysNo/service, group, router, codepage, snc qop, snc partner, snc mode, snc no sso, error;
        // the name's 1024 bytes are followed by as many spare ones, to see what is written past them
        private static unsafe string[] Values(int index, out int result)
        {
            // Apart from the name, the sizes equal those the example program allocates, so both
            // callers exercise the same limits.
            byte[][] b = { new byte[2048], new byte[1024], new byte[16], new byte[16], new byte[1024], new byte[5],
                new byte[2], new byte[256], new byte[2], new byte[2], new byte[4096] };
            // All eleven arrays stay pinned for the whole call, since the processor writes through
            // raw pointers.
            fixed (byte* name = b[0], host = b[1], sysNo = b[2], group = b[3], router = b[4], codepage = b[5],
                qop = b[6], partner = b[7], mode = b[8], noSSO = b[9], error = b[10])
            {
                result = SAPUILandscapeXMLProcessor.getIniValues(index, name, host, sysNo, group, router, codepage,
                    qop, partner, mode, noSSO, error);
            }
            // Buffers start zeroed, so a field the processor leaves untouched decodes as an empty
            // string.
            return Array.ConvertAll(b, x => Encoding.ASCII.GetString(x, 0, Array.IndexOf(x, (byte)0)));
        }

        /// <summary>
        /// Direct, in mode 1, splits server devhost:3215 into host devhost and 15 and passes sapcpg
        /// through as codepage. Group has no mode, so server PUBLIC becomes the group, and msid
        /// ms-a supplies qashost, 3601 and, through that server's routerid r-a, router /H/a/S/3299;
        /// with sncop 9 the snc mode field reads 1.
        /// </summary>
        [Fact]
        public void EntriesHandOnTheirConnectionParameters()
        {
            int count = Load(
                "<Services>" +
                "<Service type=\"SAPGUI\" name=\"Direct\" mode=\"1\" server=\"devhost:3215\" sapcpg=\"1100\"/>" +
                "<Service type=\"SAPGUI\" name=\"Group\" server=\"PUBLIC\" msid=\"ms-a\" sncop=\"9\" sncname=\"p:CN=QAS\" sncnosso=\"0\"/>" +
                "<Service type=\"SAPGUI\" name=\"Routed\" server=\"SPACE\" msid=\"ms-a\" routerid=\"r-b\"/>" +
                "<Service type=\"SAPGUI\" name=\"" + new string('L', 1500) + "\" mode=\"1\" server=\"h:00\"/>" +
                "</Services>" +
                "<Messageservers><Messageserver uuid=\"ms-a\" host=\"qashost\" port=\"3601\" routerid=\"r-a\"/></Messageservers>" +
                "<Routers><Router uuid=\"r-a\" router=\"/H/a/S/3299\"/><Router uuid=\"r-b\" router=\"/H/b/H/\"/></Routers>");
            int result;

            Assert.Equal(new[] { "Direct", "devhost", "15", "", "", "1100", "", "", "", "", "" }, Values(count - 4, out result));
            Assert.Equal(0, result);
            Assert.Equal(new[] { "Group", "qashost", "3601", "PUBLIC", "/H/a/S/3299", "", "9", "p:CN=QAS", "1", "0", "" },
                Values(count - 3, out result));
            Assert.Equal(0, result);
            // Routed names its own routerid r-b, which is expected to win over the message
            // server's r-a.
            Assert.Equal("/H/b/H/", Values(count - 2, out result)[4]);
            Assert.Equal(0, result);
            // The 1500-character name comes back as 1023 characters, so it was cut to fit 1024
            // bytes together with its terminating zero.
            Assert.Equal(new string('L', 1023), Values(count - 1, out result)[0]);
        }

        /// <summary>
        /// Each malformed service yields -1 and a message in the error buffer; the six cover a
        /// missing name, a missing server, a server without a colon, group logon without msid or
        /// with an unknown msid, and sncop without sncname.
        /// </summary>
        [Fact]
        public void InvalidEntriesReturnTheirError()
        {
            string[] errors =
            {
                "Found invalid entry in \"Services\": no \"name\" attribute.",
                "Found invalid entry A in \"Services\": \"server\" attribute is null.",
                "Entry B has invalid format in \"server\" attribute: host3200.",
                "Entry C uses Group Logon, but \"msid\" attribute is null.",
                "Entry D uses Group Logon, but no message server found for \"msid=missing\".",
                "Entry E uses SNC, but \"sncname\" attribute is null.",
            };
            int count = Load(
                "<Services>" +
                "<Service type=\"SAPGUI\" mode=\"1\" server=\"h:00\"/>" +
                "<Service type=\"SAPGUI\" name=\"A\" mode=\"1\"/>" +
                "<Service type=\"SAPGUI\" name=\"B\" mode=\"1\" server=\"host3200\"/>" +
                "<Service type=\"SAPGUI\" name=\"C\" server=\"PUBLIC\"/>" +
                "<Service type=\"SAPGUI\" name=\"D\" server=\"PUBLIC\" msid=\"missing\"/>" +
                "<Service type=\"SAPGUI\" name=\"E\" mode=\"1\" server=\"h:00\" sncop=\"9\"/>" +
                "</Services>");

            for (int i = 0; i < errors.Length; i++)
            {
                int result;
                // The services are checked in document order as the last six entries of the load,
                // reading the error buffer at position 10.
                Assert.Equal(errors[i], Values(count - errors.Length + i, out result)[10]);
                Assert.Equal(-1, result);
            }
        }

        /// <summary>
        /// The root lists index 2 before index 1, yet the expected order is the root's own entry,
        /// then the global file beside it, then First and Second by index; location receives the
        /// root file's path.
        /// </summary>
        [Fact]
        public void LoadReadsRootGlobalAndIncludesInTheirIndexOrder()
        {
            string second = Write("inc/second.xml", "<Services><Service type=\"SAPGUI\" name=\"Second\" mode=\"1\" server=\"h:01\"/></Services>");
            string first = Write("inc/first.xml", "<Services><Service type=\"SAPGUI\" name=\"First\" mode=\"1\" server=\"h:02\"/></Services>");
            string root = Write("SAPUILandscape.xml",
                "<Includes><Include url=\"" + second + "\" index=\"2\"/><Include url=\"" + first + "\" index=\"1\"/></Includes>" +
                "<Services><Service type=\"FIORI\" name=\"Web\"/><Service type=\"SAPGUI\" name=\"Root\" mode=\"1\" server=\"h:00\"/></Services>");
            Write("SAPUILandscapeGlobal.xml", "<Services><Service type=\"SAPGUI\" name=\"Global\" mode=\"1\" server=\"h:03\"/></Services>");
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", dir);
            StringBuilder location = new StringBuilder();

            int count = SAPUILandscapeXMLProcessor.loadConfig(Prefix, location);

            Assert.Equal(root, location.ToString());
            string[] names = new string[4];
            for (int i = 0; i < 4; i++)
            {
                int result;
                names[i] = Values(count - 4 + i, out result)[0];
            }
            Assert.Equal(new[] { "Root", "Global", "First", "Second" }, names);
        }

        /// <summary>
        /// With the variable cleared, an empty config folder and nothing under the fresh registry
        /// prefix, no file is found, so the builder gets a message instead of a path.
        /// </summary>
        [Fact]
        public void LoadWithoutAnyFileGivesAnError()
        {
            StringBuilder location = new StringBuilder();

            Assert.Equal(-1, SAPUILandscapeXMLProcessor.loadConfig(Prefix, location));
            Assert.Equal("Unable to find landscape XML file", location.ToString());
        }

        [Fact]
        public void TheVariableNamesAFolderOrAFile()
        {
            string local = Write("SAPUILandscape.xml", "");
            string global = Write("SAPUILandscapeGlobal.xml", "");
            string other = Write("other.xml", "");

            // A folder yields the local and the global file found in it.
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", dir);
            Assert.Equal(new[] { local, global }, SAPUILandscapeXMLProcessor.getXMLLocation(Prefix));
            // Naming the local file itself still adds the global file beside it.
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", local);
            Assert.Equal(new[] { local, global }, SAPUILandscapeXMLProcessor.getXMLLocation(Prefix));
            // Any other file name is returned on its own.
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", other);
            Assert.Equal(new[] { other }, SAPUILandscapeXMLProcessor.getXMLLocation(Prefix));
            // Once the local file is gone, the folder yields only the global file.
            File.Delete(local);
            Environment.SetEnvironmentVariable("SAPLOGON_LSXML_FILE", dir);
            Assert.Equal(new[] { global }, SAPUILandscapeXMLProcessor.getXMLLocation(Prefix));
        }

        [Fact]
        public void WithoutTheVariableTheApplicationDataFolderAndTheRegistryAreRead()
        {
            // With no variable set, the local file is found under the config folder set in the
            // constructor.
            string local = Write("SAP/Common/SAPUILandscape.xml", "");
            string global = Write("options/SAPUILandscapeGlobal.xml", "");
            SetOption(Registry.CurrentUser, Prefix, "PathConfigFilesLocal", Path.GetDirectoryName(global));
            SetOption(Registry.CurrentUser, Prefix, "LandscapeFileOnServer", "user-server.xml");
            SetOption(Registry.LocalMachine, Prefix, "LandscapeFileOnServer", "machine-server.xml");
            SetOption(Registry.LocalMachine, Prefix, "CoreLandscapeFileOnServer", "machine-core.xml");
            SetOption(Registry.CurrentUser, Prefix, "CoreLandscapeFileOnServer", "user-core.xml");

            // The global file comes from the user's PathConfigFilesLocal; the user's
            // LandscapeFileOnServer wins over the machine's, but the machine's
            // CoreLandscapeFileOnServer wins over the user's.
            Assert.Equal(new[] { local, global, "user-server.xml", "machine-core.xml" },
                SAPUILandscapeXMLProcessor.getXMLLocation(Prefix));

            // Under a second prefix the user's folder is missing while the machine's holds the
            // global file, which is found; each server value exists in one hive only and is taken
            // from there, and the deleted local file drops out.
            File.Delete(local);
            string fallback = Prefix + "fallback\\";
            SetOption(Registry.CurrentUser, fallback, "PathConfigFilesLocal", Path.Combine(dir, "missing"));
            SetOption(Registry.LocalMachine, fallback, "PathConfigFilesLocal", Path.GetDirectoryName(global));
            SetOption(Registry.LocalMachine, fallback, "LandscapeFileOnServer", "machine-server.xml");
            SetOption(Registry.CurrentUser, fallback, "CoreLandscapeFileOnServer", "user-core.xml");

            Assert.Equal(new[] { global, "machine-server.xml", "user-core.xml" },
                SAPUILandscapeXMLProcessor.getXMLLocation(fallback));
        }
    }
}
