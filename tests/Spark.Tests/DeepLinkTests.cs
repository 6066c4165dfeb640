// F35: a spark:// link on the command line is stored as the session token, and the protocol is
// registered through PowerShell on every start (the stand-in logs the command). Runs the host program.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Spark.Tests
{
    public class DeepLinkTests
    {
        /// <summary>
        /// Runs the host under dotnet with its own persistent folder and log path set in the
        /// environment. Quit is written to standard input so the host exits, and all output is read
        /// before WaitForExit, so a full output pipe cannot hold the child up.
        /// </summary>
        static string RunHost(string dir, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Spark.Host.dll"));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            psi.Environment["SPARK_PERSISTENT_DIR"] = dir;
            psi.Environment["SPARK_POWERSHELL_LOG"] = Path.Combine(dir, "powershell.log");
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine("quit");
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void TokenFromTheLinkIsStoredAndTheProtocolRegisteredEachStart()
        {
            // A new folder per run keeps earlier prefs and log lines out of the checks.
            string dir = Path.Combine(Path.GetTempPath(), "spark-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The link carries an escaped space and a second token; the stored value is the first
            // token, decoded to abc 123.
            string output = RunHost(dir, "room", "spark://play?token=abc%20123&token=second");
            Assert.Contains("session token from deep link", output);
            Assert.Contains("abc 123", File.ReadAllText(Path.Combine(dir, "playerprefs.json")));
            string log = File.ReadAllText(Path.Combine(dir, "powershell.log"));
            Assert.Contains("Spark.Host.dll", log);
            Assert.Contains("HKCU:\\Software\\Classes\\spark", log);

            // An empty token leaves the stored token as it was, but registration still runs, so
            // the log now has two lines.
            RunHost(dir, "room", "spark://play?token=");
            Assert.Contains("abc 123", File.ReadAllText(Path.Combine(dir, "playerprefs.json")));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "powershell.log")).Length);
        }
    }
}
