using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace InControlCMD2.Tests
{
    // Runs the built program under Mono as a user would, from the folder it was copied to,
    // against the stand-in server started on a free port, with settings.xml pointing at it.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Only Kitchen and Porch are written into settings.xml, so Hall can reach the Devices
        /// section only from the server's list during a build.
        /// </summary>
        const string Kitchen = "6c1f3a52-8d4e-4b7a-9e21-0f5b7c3d9a11", Porch = "b2e7d9c4-1a36-4f58-8c90-3d4e5f6a7b22", Hall = "e4a8b1f0-5c72-4d93-a6b5-7c8d9e0f1a33";
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string SettingsFile = Path.Combine(Folder, "settings.xml");
        readonly int port;
        readonly Process server;

        public ProgramTests()
        {
            // Binding to port 0 lets the OS pick a free port, and stopping the probe releases it
            // for the server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Start("InControlServer.exe", port + " secret");
            // The server prints its one line only after its listener has started, so waiting for
            // that line keeps the first request from being refused.
            server.StandardOutput.ReadLine();
            WriteSettings("secret", "");
        }

        public void Dispose()
        {
            // The server loops forever and never exits by itself.
            server.Kill();
        }

        static Process Start(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono match file paths without regard to case or slash
            // direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        static string Run(string arguments, out int exitCode)
        {
            using (Process process = Start("InControlCMD2.exe", arguments))
            {
                // Closing input means a program waiting for a key sees end of input instead of
                // hanging the test.
                process.StandardInput.Close();
                // Both streams are joined so that assertions match a message whether it went to
                // output or to error.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// oldDevice is raw XML placed after the two fixed entries, and the password is inserted
        /// unescaped.
        /// </summary>
        void WriteSettings(string password, string oldDevice)
        {
            File.WriteAllText(SettingsFile, "<profile><section name=\"InControlServer\"><entry name=\"address\">localhost</entry><entry name=\"port\">" + port
                + "</entry><entry name=\"password\">" + password + "</entry></section><section name=\"Devices\"><entry name=\"Kitchen Light\">" + Kitchen
                + "</entry><entry name=\"Porch Light\">" + Porch + "</entry>" + oldDevice + "</section></profile>");
        }

        JToken Device(string guid)
        {
            // This always uses the server's own password, so state can be checked even while
            // settings.xml holds a wrong one.
            string json = new WebClient().DownloadString("http://localhost:" + port + "/zwave/devices?password=secret");
            return JArray.Parse(json).Single(d => (string)d["deviceId"] == guid);
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-q -t -n x")]
        public void HelpAndConflictingOptionsPrintTheUsage(string arguments)
        {
            // The second case asks to query, toggle and use a name at once, which the test expects
            // to be rejected with the usage text.
            string output = Run(arguments, out _);

            foreach (string name in new[] { "build", "guid", "name", "power", "toggle", "query", "verbose", "superverbose" })
            {
                Assert.Contains("--" + name, output);
            }
            Assert.DoesNotContain("Press any key to exit..", output);
        }

        [Fact]
        public void BuildReplacesTheDevicesSection()
        {
            // A random GUID makes this entry's exact text impossible to produce except from this
            // write.
            string oldDevice = "<entry name=\"Old Lamp\">" + Guid.NewGuid() + "</entry>";
            WriteSettings("wrong", oldDevice);
            Run("-b -v", out _);
            // With a refused password the build fails, and the old entry must survive in the file.
            Assert.Contains(oldDevice, File.ReadAllText(SettingsFile));

            WriteSettings("secret", oldDevice);
            Run("-b -v", out _);

            XElement devices = XDocument.Load(SettingsFile).Descendants("section").Single(s => (string)s.Attribute("name") == "Devices");
            // Equality of the whole dictionary means Old Lamp must be gone and nothing extra
            // added. ToDictionary also throws on a repeated entry name.
            Assert.Equal(new Dictionary<string, string> { { "Kitchen Light", Kitchen }, { "Porch Light", Porch }, { "Hall Lamp", Hall } },
                devices.Elements("entry").ToDictionary(e => (string)e.Attribute("name"), e => e.Value));
        }

        [Fact]
        public void PowerSetsTheLevelByNameAndByGuid()
        {
            // Several names go in one quoted argument, separated by commas.
            Run("-p 40 -n \"Kitchen Light,Porch Light\"", out _);
            Assert.Equal(40, (int)Device(Kitchen)["level"]);
            Assert.Equal(40, (int)Device(Porch)["level"]);

            Run("-p 0 -g " + Kitchen, out _);
            Assert.Equal(0, (int)Device(Kitchen)["level"]);
            // A level of 0 is expected to send powered=false as well.
            Assert.False((bool)Device(Kitchen)["powered"]);
        }

        [Fact]
        public void QueryGivesTheLevelAsExitCodeOrPrintsItWhenVerbose()
        {
            Run("-q -n \"Kitchen Light\"", out int exitCode);
            // Without -v the level comes back as the exit code, here Kitchen's starting 50.
            Assert.Equal(50, exitCode);

            Assert.Contains("Power level for Kitchen Light is 50..", Run("-q -n \"Kitchen Light\" -v", out exitCode));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ToggleTurnsOnDevicesOffAndOffDevicesOn()
        {
            // Kitchen starts on at 50 and should end at 0. Porch starts off and should end at 99.
            Run("-t -g " + Kitchen + "," + Porch, out _);

            Assert.Equal(0, (int)Device(Kitchen)["level"]);
            Assert.Equal(99, (int)Device(Porch)["level"]);
        }

        [Fact]
        public void UnknownNamesAndRefusedPasswordsAreReported()
        {
            Assert.Contains("ERROR: Finding Device with name 'nosuch' not found!", Run("-q -n nosuch -v", out _));

            WriteSettings("wrong", "");
            Assert.Contains("(401) Unauthorized", Run("-p 10 -g " + Kitchen + " -v", out _));
            // The level still reads 50, so the refused call changed nothing.
            Assert.Equal(50, (int)Device(Kitchen)["level"]);
        }
    }
}
