using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RivenLauncher.Tests
{
    // The built launcher run as the start command runs it: a downloaded copy under Mono, beside
    // the kernel32 stand-in and its dllmap, with stubs/ (cmd.exe) on PATH and a home of its own.
    public class SetupTests
    {
        /// <summary>
        /// Checks ten times a second for the given number of seconds, e.g. 150 times for 15, then
        /// once more, so a condition met during the last sleep still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (done()) return true;
                Thread.Sleep(100);
            }
            return done();
        }

        // Starts the downloaded launcher and waits until it has exited and its installed copy has
        // started the stand-in application, which is then ended.
        private static void StartDownloaded(string home, string data, string downloads)
        {
            string stubs = TestFiles.Built("Stubs");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "Riven Tool.exe"), Path.Combine(downloads, "Riven Tool.exe"));
            File.Copy(Path.Combine(bin, "libkernel32.so"), Path.Combine(downloads, "libkernel32.so"));
            File.Copy(Path.Combine(stubs, "kernel32", "Riven Tool.exe.config"), Path.Combine(downloads, "Riven Tool.exe.config"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(downloads, "Riven Tool.exe") + "\"")
            {
                UseShellExecute = false
            };
            // HOME is the test folder, so the legacy folder under .local/share that
            // StartMovesLegacyDataIntoDataFolder builds is found there.
            info.EnvironmentVariables["HOME"] = home;
            // Mono keeps named pipes in the temp folder: a private one keeps other copies of the
            // stand-in application from answering this launcher.
            info.EnvironmentVariables["TMPDIR"] = home;
            // Without the XDG variables, folder lookups fall back to paths under the HOME set
            // above.
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            info.EnvironmentVariables["RIVEN_LAUNCH_DIR"] = data;
            // The stubs folder goes first on PATH, with the Unix ':' separator, so its cmd.exe is
            // found before any other.
            info.EnvironmentVariables["PATH"] = stubs + ":" + info.EnvironmentVariables["PATH"];
            using (Process launcher = Process.Start(info))
            {
                // The launcher gets 60 seconds and must exit with code 0.
                if (!launcher.WaitForExit(60000)) launcher.Kill();
                Assert.Equal(0, launcher.ExitCode);
            }
            string log = Path.Combine(data, "app", "app.log");
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("\n"), 60));
            string[] start = File.ReadAllLines(log)[0].Split(' ');
            Assert.Equal("start", start[0]);
            // The application runs until killed, so it is ended here by the process id from its
            // log.
            Process.GetProcessById(Int32.Parse(start[1])).Kill();
        }

        [Fact]
        public void SetupInstallsCopyStartsAppAndRemovesDownload()
        {
            string home = TestFiles.TempDir(), data = Path.Combine(home, "data"), downloads = TestFiles.TempDir();
            using (new StandInServer()) StartDownloaded(home, data, downloads);

            // Besides the copy, the data folder must hold a Zone.Identifier with ZoneId=2. On
            // Linux this is a plain file whose name contains a colon. The download must be gone
            // within 15 seconds.
            Assert.True(File.Exists(Path.Combine(data, "Riven Tool.exe")));
            Assert.Contains("ZoneId=2", File.ReadAllText(Path.Combine(data, "Riven Tool.exe:Zone.Identifier")));
            Assert.True(WaitFor(() => !File.Exists(Path.Combine(downloads, "Riven Tool.exe")), 15));
        }

        [Fact]
        public void StartMovesLegacyDataIntoDataFolder()
        {
            string home = TestFiles.TempDir(), data = Path.Combine(home, "data"), downloads = TestFiles.TempDir();
            // Legacy settings and logs are moved into the data folder. The data folder's own
            // adapt.json wins over the legacy one, and the legacy folder must be removed.
            string legacy = Path.Combine(home, ".local", "share", "RivenTool");
            Directory.CreateDirectory(Path.Combine(legacy, "logs"));
            File.WriteAllText(Path.Combine(legacy, "install.json"), "{}");
            File.WriteAllText(Path.Combine(legacy, "settings.json"), "legacy settings");
            File.WriteAllText(Path.Combine(legacy, "logs", "a.log"), "legacy log");
            File.WriteAllText(Path.Combine(legacy, "adapt.json"), "legacy adapt");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "adapt.json"), "new adapt");

            using (new StandInServer()) StartDownloaded(home, data, downloads);

            Assert.Equal("legacy settings", File.ReadAllText(Path.Combine(data, "settings.json")));
            Assert.Equal("legacy log", File.ReadAllText(Path.Combine(data, "logs", "a.log")));
            Assert.Equal("new adapt", File.ReadAllText(Path.Combine(data, "adapt.json")));
            Assert.False(Directory.Exists(legacy));
        }
    }
}
