/*
 * Tests the launcher parts that need no update server: choosing a pending update folder, sending
 * "show" over a named pipe, calling LoadForm.Finish outside the window's life, and Ed25519
 * verification. TestFiles gives every test a fresh temporary folder and looks up build paths that
 * ServerTests and SetupTests also use.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using RivenLauncher;
using Xunit;

// The launcher reads its settings from the process environment, so tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RivenLauncher.Tests
{
    internal static class TestFiles
    {
        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new folder,
            // and nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "riven-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Paths that the test project's build file records: the stand-in server and stubs/.
        public static string Built(string key)
        {
            // Returns the value of the first metadata attribute whose key matches, or null when
            // none does.
            foreach (AssemblyMetadataAttribute a in typeof(TestFiles).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (a.Key == key) return a.Value;
            return null;
        }
    }

    public class LocalTests
    {

        /// <summary>
        /// Writes a placeholder executable and, unless marker is null, a riven_install.json; a null
        /// marker leaves a candidate with no version, like ".new-d" below.
        /// </summary>
        private static void MakeApp(string dir, string marker)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Riven Tool.exe"), "exe");
            if (marker != null) File.WriteAllText(Path.Combine(dir, "riven_install.json"), marker);
        }

        private static string Marker(string version)
        {
            return "{\"product\": \"Riven Tool\", \"version\": \"" + version + "\"}";
        }

        /// <summary>
        /// The installed version is 1.2 and the candidates are 1.4, 1.3, 1.2 and one without a
        /// marker. Only 1.4 is newer and the newest, so only ".new-a" is moved in; 1.2 is equal and
        /// not strictly newer. The other candidates stay, and no ".backup-launcher" folder may
        /// remain.
        /// </summary>
        [Fact]
        public void PendingUpdateTakesNewestStrictlyNewerCandidate()
        {
            string parent = TestFiles.TempDir();
            string app = Path.Combine(parent, "app");
            MakeApp(app, Marker("1.2"));
            MakeApp(app + ".new-a", Marker("1.4"));
            MakeApp(app + ".new-b", Marker("1.3"));
            MakeApp(app + ".new-c", Marker("1.2"));
            MakeApp(app + ".new-d", null);

            Program.FinishPendingUpdate(app);

            Assert.Contains("\"1.4\"", File.ReadAllText(Path.Combine(app, "riven_install.json")));
            Assert.False(Directory.Exists(app + ".new-a"));
            Assert.True(Directory.Exists(app + ".new-b"));
            Assert.True(Directory.Exists(app + ".new-c"));
            Assert.True(Directory.Exists(app + ".new-d"));
            Assert.False(Directory.Exists(app + ".backup-launcher"));
        }

        /// <summary>
        /// An equal version, 2.0 against 2.0, is not an update, so the app keeps its marker and the
        /// candidate is left in place.
        /// </summary>
        [Fact]
        public void PendingUpdateKeepsAppWithoutNewerCandidate()
        {
            string parent = TestFiles.TempDir();
            string app = Path.Combine(parent, "app");
            MakeApp(app, Marker("2.0"));
            MakeApp(app + ".new-a", Marker("2.0"));

            Program.FinishPendingUpdate(app);

            Assert.Contains("\"2.0\"", File.ReadAllText(Path.Combine(app, "riven_install.json")));
            Assert.True(Directory.Exists(app + ".new-a"));
        }

        [Fact]
        public async Task ShowRunningDeliversShowToListener()
        {
            // A random suffix of 8 hex digits keeps this pipe apart from any running listener that
            // uses the real per-user name.
            string name = "RivenTool-test" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.In))
            {
                // WaitForConnection blocks until ShowRunning connects, so the server side runs on
                // its own task while the call is made on this thread.
                Task<string> received = Task.Run(() =>
                {
                    server.WaitForConnection();
                    byte[] buffer = new byte[16];
                    // One Read into a 16-byte buffer is enough for the 4-byte message.
                    int n = server.Read(buffer, 0, buffer.Length);
                    return Encoding.ASCII.GetString(buffer, 0, n);
                });
                Assert.True(Program.ShowRunning(name));
                Assert.Equal("show", await received);
            }
            // Once the server is disposed nothing listens on the name, so ShowRunning must report
            // false.
            Assert.False(Program.ShowRunning(name));
        }

        [Fact]
        public void FinishBeforeTheWindowOpensOrAfterItClosesIsIgnored()
        {
            // Passes as long as Finish throws neither before Show nor after Close.
            using (LoadForm form = new LoadForm())
            {
                form.Finish();
                form.Show();
                form.Close();
                form.Finish();
            }
        }

        private static byte[] Hex(string hex)
        {
            // Two hex digits make each byte, so the empty message of the first vector gives an
            // empty array.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return b;
        }

        // RFC 8032, section 7.1, tests 1 to 3.
        [Theory]
        [InlineData("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", "",
            "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b")]
        [InlineData("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", "72",
            "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00")]
        [InlineData("fc51cd8e6218a1a38da47ed00230f0580816ed13ba3303ac5deb911548908025", "af82",
            "6291d657deec24024827e69c3abe01a30ce548a284743a445e3680d7db5ac3ac18ff9b538d16f290ae67f760984dc6594a7c15e9716ed28dc027beceea1ec40a")]
        public void Ed25519AcceptsRfcVectorsAndRefusesChanges(string pub, string msg, string sig)
        {
            byte[] key = Hex(pub), message = Hex(msg), signature = Hex(sig);
            Assert.True(Ed25519.Verify(key, message, signature));

            // The message with a zero byte appended, e.g. "72" becomes 72 00, must no longer match
            // its signature.
            byte[] otherMessage = new byte[message.Length + 1];
            Array.Copy(message, otherMessage, message.Length);
            Assert.False(Ed25519.Verify(key, otherMessage, signature));
            // i is 0 and then 32, so byte 3 of R and byte 35, inside S, of the 64-byte signature
            // are flipped once each.
            for (int i = 0; i < 64; i += 32)
            {
                byte[] changed = (byte[])signature.Clone();
                changed[i + 3] ^= 1;
                Assert.False(Ed25519.Verify(key, message, changed));
            }
        }
    }
}
