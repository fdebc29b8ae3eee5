using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InControlCMD2.Tests
{
    // Runs the built program under Mono as a user would, from the folder it was copied to.
    public class UsageTests
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static string Run(string exe, string arguments, out int exitCode)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-q -t -n x")]
        public void HelpAndConflictingOptionsPrintTheUsage(string arguments)
        {
            string output = Run("InControlCMD2.exe", arguments, out _);

            foreach (string name in new[] { "build", "guid", "name", "power", "toggle", "query", "verbose", "superverbose" })
            {
                Assert.Contains("--" + name, output);
            }
            Assert.Contains("Press any key to exit..", output);
        }
    }
}
