using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RivenLauncher;
using Xunit;

namespace RivenLauncher.Tests
{
    // The stand-in update server from stubs/, run under Mono on a free port; Dispose stops it.
    internal sealed class StandInServer : IDisposable
    {
        public readonly string Url;
        private readonly Process process;

        public StandInServer(string options = "")
        {
            // Port 0 lets the system pick a free port; the probe is stopped at once so the server
            // can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(new ProcessStartInfo("mono", "\"" + TestFiles.Built("UpdateServer") + "\" " + port + " " + options)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // The server prints the URL line first and the key line second. Splitting into at most
            // two parts keeps any '=' in the value: a 32-byte key is 44 base64 characters that end
            // in '='.
            Url = process.StandardOutput.ReadLine().Split(new char[] { '=' }, 2)[1];
            string key = process.StandardOutput.ReadLine().Split(new char[] { '=' }, 2)[1];
            Environment.SetEnvironmentVariable("RIVEN_SERVER_URL", Url);
            Environment.SetEnvironmentVariable("RIVEN_PUBLIC_KEY", key);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that is
            // ignored so WaitForExit still runs.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit();
        }
    }

    public class ServerTests
    {
        private static string DataRoot()
        {
            string root = TestFiles.TempDir();
            Environment.SetEnvironmentVariable("RIVEN_LAUNCH_DIR", root);
            return root;
        }

        private static void Install(string app)
        {
            // Install reports progress through the form, which is disposed as soon as Install
            // returns or throws.
            using (LoadForm form = new LoadForm()) Program.Install(app, form);
        }

        [Fact]
        public void InstallIntoEmptyDataFolder()
        {
            // "1.0.0+b1" is the version and build that the server writes into riven_install.json.
            // A successful install must also leave the cached bootstrap.json and no partial
            // download or ".new" folder.
            string root = DataRoot(), app = Path.Combine(root, "app");
            using (new StandInServer()) Install(app);

            Assert.True(Program.Installed(app));
            Assert.Equal("1.0.0+b1", Program.InstalledKey(app));
            Assert.True(File.Exists(Path.Combine(app, "Riven Tool.exe")));
            Assert.True(File.Exists(Path.Combine(root, "bootstrap.json")));
            Assert.False(File.Exists(Path.Combine(root, "cache", "download.part")));
            Assert.False(Directory.Exists(app + ".new"));
        }

        [Fact]
        public void CheckIntegrityFromServerCacheAndNeither()
        {
            string root = DataRoot(), app = Path.Combine(root, "app");
            string cache = Path.Combine(root, "bootstrap.json");
            // With the server up and the cache deleted, the check fetches the descriptor again and
            // writes the cache. With the server stopped the cache alone gives Ok, a changed
            // executable gives Mismatch, and with neither cache nor server the result is Offline.
            using (new StandInServer())
            {
                Install(app);
                File.Delete(cache);
                Assert.Equal(Program.Integrity.Ok, Program.CheckIntegrity(app));
                Assert.True(File.Exists(cache));
            }
            Assert.Equal(Program.Integrity.Ok, Program.CheckIntegrity(app));

            File.AppendAllText(Path.Combine(app, "Riven Tool.exe"), "changed");
            Assert.Equal(Program.Integrity.Mismatch, Program.CheckIntegrity(app));

            File.Delete(cache);
            Assert.Equal(Program.Integrity.Offline, Program.CheckIntegrity(app));
        }

        [Fact]
        public void ChangedPayloadIsRefused()
        {
            using (StandInServer server = new StandInServer())
            {
                string raw = new WebClient().DownloadString(server.Url + "/api/v1/updates/bootstrap");
                Assert.Equal("bootstrap", Signature.VerifiedPayload(raw)["type"]);
                // The signed payload has no white space, so the literal text matches. Flipping it
                // changes the signed bytes, and verification must throw LaunchError.
                string changed = raw.Replace("\"available\":true", "\"available\":false");
                Assert.NotEqual(raw, changed);
                Assert.Throws<LaunchError>(() => Signature.VerifiedPayload(changed));
            }
        }

        [Fact]
        public void InstallStopsWhenServerSaysUnavailable()
        {
            string app = Path.Combine(DataRoot(), "app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "Riven Tool.exe"), "old");
            // When the server says unavailable, Install must throw with this message before
            // touching the folder. Only the old executable may remain, unchanged.
            using (new StandInServer("--unavailable"))
            {
                LaunchError e = Assert.Throws<LaunchError>(() => Install(app));
                Assert.Equal("Программа сейчас недоступна для загрузки. Попробуйте позже.", e.Message);
            }
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "Riven Tool.exe")));
            Assert.Single(Directory.GetFileSystemEntries(app));
        }
    }
}
