using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Launches the phone host with the app, as the start command does, against the local sites started once
    /// in this process; each session has its own phone storage unless it is handed an earlier one.
    /// </summary>
    public class PhoneSession
    {
        static readonly string SitesUrl = StartSites();
        public readonly string Storage;
        /// <summary>Where the app's requests go; the local sites unless a test points them elsewhere.</summary>
        public string Proxy = SitesUrl;

        public PhoneSession(string storage = null)
        {
            Storage = storage ?? Directory.CreateTempSubdirectory("phone").FullName;
        }

        static string StartSites()
        {
            Sites.SitesServer.Start(0);
            return Sites.SitesServer.Url;
        }

        /// <summary>Runs the commands, one a line, and returns the screen printed after each, the launch screen first.</summary>
        public List<string> Run(params string[] commands)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Phone.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.Environment["http_proxy"] = Proxy;
            info.Environment["XDG_DATA_HOME"] = Storage;
            using (var p = Process.Start(info))
            {
                foreach (var c in commands) p.StandardInput.WriteLine(c);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                var screens = new List<string>();
                // Each screen after the first follows the echo of its command.
                foreach (var part in ("\n" + output).Split("\n> "))
                    screens.Add(part.Substring(part.IndexOf('\n') + 1));
                return screens;
            }
        }

        /// <summary>The last screen of a run.</summary>
        public string Last(params string[] commands)
        {
            var screens = Run(commands);
            return screens[screens.Count - 1];
        }
    }
}
