/*
 * Installs, migrates, updates, verifies and starts the program for the current user. Run first
 * compares its own path with the launcher copy in the data folder. If they differ, Setup copies
 * the launcher there, adds a desktop shortcut, starts the copy and schedules removal of the
 * original. If they match, it moves legacy data, records its path, swaps in a newer pending update
 * folder, and checks the installed exe's SHA-256 against a signed descriptor (cached or fetched)
 * before launching. Otherwise a LoadForm window runs Install on a worker thread to download,
 * verify, extract and move a fresh package into the app folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RivenLauncher
{
    /// <summary>
    /// Launcher: installs the program on first start and afterwards just
    /// starts it, updates included - a pending update folder prepared by
    /// the client is applied before the start. Runs as Riven Tool.exe in
    /// the data folder.
    /// </summary>
    static class Program
    {
        internal const string ProductName = "Riven Tool";
        private const string LegacyProduct = "majestic-webengine";
        private const string LegacyProductOld = "RivenClient";
        private const string ExeName = "Riven Tool.exe";
        private const string Marker = "riven_install.json";
        private const string LegacyMarker = "install.json";
        private const string DataMarker = ".riven_data";
        private const string LauncherFile = "launcher.json";
        private const string LauncherSignature = "RivenLauncher";
        private const string LegacyLauncher = "majestic-webengine"; // previous exe name, old installs
        /// <summary>
        /// Order matters: InstalledExe returns the first name that exists, so the current exe name
        /// is preferred over the two legacy names when several are present.
        /// </summary>
        private static readonly string[] ExeNames = new string[] { ExeName, "majestic-webengine.exe", "RivenClient.exe" };
        /// <summary>
        /// Top-level names copied from legacy homes by MigrateLegacy; each may be a file or a
        /// folder, and a missing one is simply skipped.
        /// </summary>
        private static readonly string[] DataItems = new string[] {
            "settings.json", "license.dat", "device.key", "last_key.dat",
            "license_token.json", "diag", "logs", "recordings", "models",
            "modes", "cache", "adapt.json", "mode_config.bin"
        };
        /// <summary>
        /// Upper bound of 1 GiB for the package size announced by the descriptor; a larger value is
        /// rejected before any download starts.
        /// </summary>
        private const long MaxPackage = 1024L * 1024 * 1024;

        /// <summary>
        /// Win32 file functions used only by Trust to write an alternate data stream of the
        /// installed launcher.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr handle, byte[] data, uint size,
            out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private static string DataRoot()
        {
            // A non-empty RIVEN_LAUNCH_DIR replaces the data folder; since every path helper and
            // the self-location check in Run derive from here, it also changes which exe counts as
            // the installed launcher.
            string testDir = Environment.GetEnvironmentVariable("RIVEN_LAUNCH_DIR");
            if (!String.IsNullOrEmpty(testDir)) return testDir;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductName);
        }

        private static string LegacyEngineRoot()
        {
            // Legacy engine folder under roaming AppData; its parent and grandparent are also
            // removed when empty after migration.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "majestic-launcher", "Multiplayer", "engine");
        }
        private static string LegacyRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RivenTool");
        }

        /// <summary>
        /// Installed program folder; its siblings "app.new-*", "app.new" and "app.backup-launcher"
        /// are used during updates and installs.
        /// </summary>
        private static string AppDir() { return Path.Combine(DataRoot(), "app"); }
        private static string SelfPath() { return Path.Combine(DataRoot(), ExeName); }
        private static string CacheDir() { return Path.Combine(DataRoot(), "cache"); }
        /// <summary>
        /// Download target for the package; Install always deletes it in its finally block.
        /// </summary>
        private static string PartPath() { return Path.Combine(CacheDir(), "download.part"); }

        private static bool SamePath(string a, string b)
        {
            // Both paths are normalised before the case-insensitive compare; any path error counts
            // as "different", so callers treat an unreadable path as another location.
            try
            {
                return String.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        internal static bool Installed(string dir)
        {
            // Riven Tool markers only: a foreign folder with the same exe
            // name must never be started as if it were ours.
            try
            {
                // Any missing or malformed marker, a missing "product" key or a non-string product
                // makes the folder count as not installed.
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> marker = js.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(dir, Marker), Encoding.UTF8));
                object p;
                return marker.TryGetValue("product", out p) && OurProduct(p as string)
                    && InstalledExe(dir) != null;
            }
            catch (Exception) { return false; }
        }
        private static bool OurProduct(string product)
        {
            return product == ProductName || product == LegacyProduct || product == LegacyProductOld;
        }
        internal static string InstalledExe(string dir)
        {
            // Returns null when no known exe name exists in the folder, which CheckIntegrity
            // treats as a mismatch.
            foreach (string name in ExeNames)
            {
                string path = Path.Combine(dir, name);
                if (File.Exists(path)) return path;
            }
            return null;
        }
        private static string ExePath(string dir)
        {
            // Falls back to the current exe name even when it is missing, so starting it then
            // fails with a Win32Exception.
            return InstalledExe(dir) ?? Path.Combine(dir, ExeName);
        }

        private static void Launch(string dir)
        {
            if (ShowRunning()) return; // the application came up in its own window
            try
            {
                // Started through the shell so the exe's own elevation request is honoured; Win32
                // errors other than the refusal code are rethrown to Main's message box.
                Process.Start(new ProcessStartInfo(ExePath(dir)) { WorkingDirectory = dir,
                    UseShellExecute = true });
            }
            catch (Win32Exception w)
            {
                // The program asks for elevation itself (runas); a refused
                // request must not be reported as a launcher failure.
                if (w.NativeErrorCode == 1223)
                    MessageBox.Show("Для работы Riven Tool нужны права администратора. Запустите программу снова и разрешите запуск.",
                        ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else throw;
            }
        }

        private static void EnableTls()
        {
            // On frameworks that reject TLS 1.3, only TLS 1.2 is enabled; Run
            // calls this before the first HTTPS request.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException)
            { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        }

        private static bool ShowRunning()
        {
            // Pipe name is "RivenTool-" plus only the letters and digits of the user name, capped
            // at 50 characters; for example user "j.doe" gives "RivenTool-jdoe".
            StringBuilder name = new StringBuilder("RivenTool-");
            foreach (char c in Environment.UserName)
                if (Char.IsLetterOrDigit(c) && name.Length < 50) name.Append(c);
            return ShowRunning(name.ToString());
        }

        /// A running instance listens on a per-user pipe: the launcher then
        /// asks it to show its window instead of starting a second copy.
        internal static bool ShowRunning(string name)
        {
            // Any failure, including no listener within the 300 ms connect timeout, returns false
            // so Launch starts the exe instead.
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name,
                    PipeDirection.Out))
                {
                    pipe.Connect(300);
                    byte[] data = Encoding.ASCII.GetBytes("show");
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        internal static void FinishPendingUpdate(string dir)
        {
            // dir is the app folder; update candidates are its siblings named "<name>.new-*", for
            // example "app.new-a".
            string parent = Path.GetDirectoryName(dir);
            string name = Path.GetFileName(dir);
            if (!Directory.Exists(parent)) return;
            // The newest unfinished update dir (a failed install may leave
            // a lower one) wins over the current app.
            string pending = null;
            // When the installed version cannot be read, newest is null and any valid candidate
            // qualifies.
            Version newest = InstalledVersion(dir); // only strictly newer updates
            foreach (string candidate in Directory.GetDirectories(parent, name + ".new-*"))
            {
                // A candidate needs a valid marker, an exe and a parseable version; example: app
                // at 1.2 with candidates at 1.3 and 1.4 picks the 1.4 folder, and a candidate at
                // 1.2 is ignored.
                Version v = Installed(candidate) ? InstalledVersion(candidate) : null;
                if (v != null && (newest == null || v > newest)
                    && (pending == null || v > InstalledVersion(pending)))
                    { pending = candidate; newest = v; }
            }
            // Nothing is swapped while the program runs from dir, because its files would be in
            // use.
            if (pending == null || AppRunning(dir)) return;

            string backup = dir + ".backup-launcher";
            try
            {
                // A leftover backup is removed first because Directory.Move needs a free target
                // name.
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
                if (Directory.Exists(dir)) Directory.Move(dir, backup);
                // Order is current aside, pending in, then best-effort backup removal; a failed
                // delete only leaves the backup for the next run to clear.
                Directory.Move(pending, dir);
                try { Directory.Delete(backup, true); }
                catch (Exception) { }
            }
            catch (Exception)
            {
                // On any failure the old app is restored only if dir is now missing; unchosen or
                // failed candidates stay where they are.
                if (!Directory.Exists(dir) && Directory.Exists(backup)) Directory.Move(backup, dir);
            }
        }

        private static void Setup()
        {
            // Runs only when this exe is not the copy in the data folder; the started copy then
            // goes through Run's normal path.
            string file = Application.ExecutablePath;
            string dest = SelfPath();
            Directory.CreateDirectory(DataRoot());
            MigrateLegacy();
            // Overwrites an older copy; if the copy fails but a launcher already exists at the
            // target (for example a running one), setup continues with it.
            try { File.Copy(file, dest, true); }
            catch (Exception ex)
            {
                if (!File.Exists(dest)) throw new LaunchError(
                    "Не удалось установить загрузчик в " + DataRoot() + ": " + ex.Message);
            }
            Trust(dest);
            CreateShortcut();
            try
            {
                // A failure to start the copy is ignored; the original is still scheduled for
                // removal below.
                Process.Start(new ProcessStartInfo(dest) { WorkingDirectory = DataRoot(),
                    UseShellExecute = true });
            }
            catch (Exception) { }
            // The removal runs in a detached shell after this process exits, together with the
            // legacy folders the original was started from.
            RemoveDownloaded(file, OldDirsToRemove(file));
        }

        /// <summary>Old folders may still hold a running application; it
        /// is closed before they are removed (politely, hard only if it
        /// does not comply).</summary>
        private static bool StopLegacyApp()
        {
            // The trailing separator keeps the prefix test from matching sibling folders such as
            // "engine2".
            string engineDir = Path.GetFullPath(LegacyEngineRoot()) + Path.DirectorySeparatorChar;
            string binDir = Path.GetFullPath(LegacyRoot()) + Path.DirectorySeparatorChar;
            int own = Process.GetCurrentProcess().Id;
            bool stopped = true;
            foreach (string name in ExeNames)
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
            {
                try
                {
                    // Skips this launcher itself, which may carry one of the same exe names.
                    if (p.Id == own) continue;
                    string file = p.MainModule.FileName;
                    if (!file.StartsWith(engineDir, StringComparison.OrdinalIgnoreCase)
                        && !file.StartsWith(binDir, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Asks the window to close first and kills only after five seconds, then waits
                    // up to five more for the kill to take effect; stopped becomes false if the
                    // process is still alive.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(5000); }
                    if (!p.HasExited) stopped = false;
                }
                catch (Exception) { stopped = false; } // elevated or protected: leave it be
            }
            return stopped;
        }

        private static void Trust(string file)
        {
            // The "\\?\" prefix addresses the Zone.Identifier stream of the copied launcher
            // directly.
            string stream = "\\\\?\\" + Path.GetFullPath(file) + ":Zone.Identifier";
            byte[] data = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=2\r\n");
            // Opens the stream for writing, creating or replacing it, so any earlier zone mark is
            // overwritten with the ZoneId=2 content; the handle is always closed afterwards.
            IntPtr handle = CreateFileW(stream, 0x40000000, 0, IntPtr.Zero, 2, 0x80, IntPtr.Zero);
            if (handle == new IntPtr(-1)) return; // no mark, no harm
            try { uint written; WriteFile(handle, data, (uint)data.Length, out written, IntPtr.Zero); }
            finally { CloseHandle(handle); }
        }

        /// <summary>
        /// Moves data from the old install folders into the new home. Old
        /// files stay untouched unless every item was copied and the old
        /// application was closed.
        /// </summary>
        private static void MigrateLegacy()
        {
            try
            {
                // Returns at once once the new home holds a data or install marker; until then
                // every start looks at the legacy folders again.
                if (NewHomeMarked()) return;
                string[] olds = new string[] { LegacyEngineRoot(), LegacyRoot() };
                bool any = false;
                // SamePath keeps a DataRoot override that points at a legacy folder from copying
                // onto itself or deleting the new home.
                foreach (string o in olds)
                    if (!SamePath(o, DataRoot()) && HasInstallMarker(o)) any = true;
                if (!any) return;
                // The old application is stopped before copying; its result only decides later
                // whether the old folders are deleted.
                bool stopped = StopLegacyApp();
                List<string> failed = new List<string>();
                foreach (string o in olds)
                    if (!SamePath(o, DataRoot()) && HasInstallMarker(o))
                        foreach (string item in DataItems) CopyItem(o, item, failed);
                // Any failed item leaves both legacy folders in place and lists "item: error"
                // lines for the user.
                if (failed.Count > 0)
                {
                    MessageBox.Show("Данные прежней версии перенесены не полностью, прежние файлы оставлены на месте:\n\n"
                        + String.Join("\n", failed.ToArray()), ProductName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!stopped)
                {
                    MessageBox.Show("Прежняя версия программы не закрылась (возможно, запущена с правами администратора), поэтому её файлы оставлены на месте. Данные уже перенесены в новую папку.",
                        ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                List<string> left = new List<string>();
                // Deletion runs only after a complete copy and a stopped legacy app; leftovers are
                // reported afterwards.
                RemoveLegacyHomes(left);
                // RemoveLegacyShortcuts also deletes the current "Riven Tool.lnk", so the shortcut
                // is created again here.
                CreateShortcut();
                if (left.Count > 0)
                    MessageBox.Show("Прежние папки программы убраны не полностью (в них могли остаться не только наши файлы):\n\n"
                        + String.Join("\n", left.ToArray()), ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception) { }
        }

        /// <summary>Whether the new home already holds data or an
        /// installation of ours.</summary>
        private static bool NewHomeMarked()
        {
            string home = DataRoot();
            return File.Exists(Path.Combine(home, DataMarker))
                || File.Exists(Path.Combine(home, Marker))
                || File.Exists(Path.Combine(home, LegacyMarker))
                || File.Exists(Path.Combine(home, "app", Marker));
        }
        /// <summary>Whether the folder holds any of our install, data or
        /// launcher markers.</summary>
        private static bool HasInstallMarker(string dir)
        {
            // Unlike NewHomeMarked, launcher.json also counts, so a legacy folder that only holds
            // a launcher record is still migrated and removed.
            string[] names = new string[] { DataMarker, Marker, LegacyMarker, LauncherFile };
            foreach (string name in names)
                if (File.Exists(Path.Combine(dir, name))) return true;
            return File.Exists(Path.Combine(dir, "app", Marker));
        }

        /// <summary>Copies one item; never overwrites existing targets and
        /// records failures.</summary>
        private static void CopyItem(string root, string name, List<string> failed)
        {
            string from = Path.Combine(root, name);
            string to = Path.Combine(DataRoot(), name);
            try
            {
                // A missing source is not a failure; the item is simply absent in that folder.
                if (!File.Exists(from) && !Directory.Exists(from)) return;
                // An existing target is kept as it is, so data already in the new home is never
                // replaced.
                if (File.Exists(to) || Directory.Exists(to)) return;
                if (Directory.Exists(from)) CopyDir(from, to);
                else File.Copy(from, to, false);
            }
            catch (Exception ex)
            {
                failed.Add(name + ": " + ex.Message);
            }
        }
        private static void CopyDir(string from, string to)
        {
            // Recursive copy; overwriting applies only inside the new tree, which did not exist
            // when CopyItem called this.
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        private static void RemoveLegacyHomes(List<string> left)
        {
            string engine = LegacyEngineRoot();
            foreach (string root in new string[] { engine, LegacyRoot() })
                if (!SamePath(root, DataRoot()) && HasInstallMarker(root))
            {
                // Deletion errors are ignored; what remains is judged by OnlySelfLeft below.
                try { if (Directory.Exists(root)) Directory.Delete(root, true); }
                catch (Exception) { }
                // A root that still holds only the running launcher is not reported, since that
                // file is removed later by RemoveDownloaded.
                if (Directory.Exists(root) && !OnlySelfLeft(root)) left.Add(root);
            }
            RemoveCefCopy();
            RemoveLegacyShortcuts();
            // Only empty ancestors are removed, innermost first, so the outer folder can go once
            // the inner one is gone.
            RemoveEmptyDirs(Path.GetDirectoryName(engine)); // "Multiplayer"
            RemoveEmptyDirs(Path.GetDirectoryName(Path.GetDirectoryName(engine))); // "majestic-launcher"
        }
        private static bool OnlySelfLeft(string dir)
        {
            try
            {
                // True when the tree holds no files except the running exe; empty subfolders are
                // allowed and any error counts as false.
                if (!Directory.Exists(dir)) return true;
                string self = Path.GetFullPath(Application.ExecutablePath);
                foreach (string e in Directory.GetFileSystemEntries(dir))
                {
                    if (File.Exists(e))
                    {
                        if (SamePath(e, self)) continue; // the launcher runs from here
                        return false;
                    }
                    if (!OnlySelfLeft(e)) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Launcher copies next to the old CEF files; only files
        /// carrying our signature string are removed.</summary>
        private static void RemoveCefCopy()
        {
            string engineRoot = LegacyEngineRoot();
            // The "cef" folder is a sibling of the engine folder inside "Multiplayer".
            string cefDir = Path.Combine(Path.GetDirectoryName(engineRoot), "cef");
            foreach (string name in new string[] { LegacyLauncher + ".exe", ExeName })
            {
                try
                {
                    string path = Path.Combine(cefDir, name);
                    // Only files carrying the signature string are deleted; anything else with the
                    // same name is kept.
                    if (IsOurLauncher(path)) File.Delete(path);
                }
                catch (Exception) { }
            }
            RemoveEmptyDirs(cefDir);
        }
        private static bool IsOurLauncher(string file)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                // Empty files and files over 2 MiB are rejected without reading; others are read
                // whole and searched ordinally for the signature string.
                if (!info.Exists || info.Length == 0 || info.Length > 2L * 1024 * 1024) return false;
                return Encoding.UTF8.GetString(File.ReadAllBytes(file))
                    .IndexOf(LauncherSignature, StringComparison.Ordinal) >= 0;
            }
            catch (Exception) { return false; }
        }

        private static void RemoveLegacyShortcuts()
        {
            // Covers both legacy names and the current one; only the user's own desktop folder is
            // touched.
            foreach (string name in new string[] { LegacyLauncher + ".lnk", LegacyProductOld + ".lnk", ProductName + ".lnk" })
            {
                try
                {
                    string path = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory), name);
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception) { }
            }
        }

        private static void RemoveEmptyDirs(string dir)
        {
            try
            {
                // Non-recursive: the folder is removed only when it has no entries at all; null or
                // empty paths are ignored.
                if (!String.IsNullOrEmpty(dir) && Directory.Exists(dir)
                    && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir);
            }
            catch (Exception) { }
        }

        private static string[] OldDirsToRemove(string file)
        {
            List<string> dirs = new List<string>();
            string engine = LegacyEngineRoot();
            foreach (string root in new string[] { engine, LegacyRoot() })
            {
                // Only the legacy root that actually contains the started file is listed.
                string prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
                if (!file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                dirs.Add(root);
                // For the engine root the list becomes engine, "Multiplayer", "majestic-launcher",
                // innermost first, so the later "rd /q" calls succeed only in order and only on
                // empty folders.
                if (SamePath(root, engine))
                {
                    // Up to the product folder, unless other data lives there.
                    dirs.Add(Path.GetDirectoryName(engine));
                    dirs.Add(Path.GetDirectoryName(Path.GetDirectoryName(engine)));
                }
            }
            return dirs.ToArray();
        }

        private static void CreateShortcut()
        {
            try
            {
                string link = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk");
                // Late-bound WScript.Shell COM object; when the ProgID is missing or any COM call
                // fails, no shortcut is made and no error is shown.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                    null, shell, new object[] { link });
                Type sct = sc.GetType();
                // The shortcut always points at the data-folder launcher with the data folder as
                // working directory, replacing an existing one of the same name.
                sct.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc,
                    new object[] { SelfPath() });
                sct.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc,
                    new object[] { DataRoot() });
                sct.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc,
                    new object[] { ProductName });
                sct.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, new object[0]);
            }
            catch (Exception) { }
        }

        private static void RemoveDownloaded(string file, params string[] emptyDirs)
        {
            if (SamePath(file, SelfPath())) return; // never delete ourselves
            // Leading ping of three echoes gives about two seconds for the launcher that started
            // this shell to exit.
            List<string> cmds = new List<string> { "ping -n 3 127.0.0.1 >nul" };
            // Up to ten delete attempts about a second apart, in case the file is still locked.
            for (int i = 0; i < 10; i++)
                cmds.Add("(if exist \"" + file + "\" del /f /q \"" + file + "\") & ping -n 2 127.0.0.1 >nul");
            foreach (string d in emptyDirs)
                cmds.Add("(if exist \"" + d + "\" rd /q \"" + d + "\" >nul 2>&1)");
            string args = "cmd.exe /d /s /c \"" + String.Join(" & ", cmds) + "\"";
            try
            {
                // Hidden shell with no window; a failure to start it is ignored and the original
                // file simply stays.
                Process.Start(new ProcessStartInfo("cmd.exe", args)
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true, UseShellExecute = false
                });
            }
            catch (Exception) { }
        }

        private static Version InstalledVersion(string dir)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> marker = js.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(dir, Marker), Encoding.UTF8));
                // A missing key, a non-string value or an unparsable string such as "1.4-beta"
                // yields null; "1.4.2" parses.
                return new Version((string)marker["version"]);
            }
            catch (Exception) { return null; }
        }

        private static bool AppRunning(string dir)
        {
            foreach (string exe in ExeNames)
            {
                // Compares each same-named process's main module path with the exe path expected
                // inside dir.
                string full = Path.GetFullPath(Path.Combine(dir, exe));
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                {
                    try
                    {
                        if (String.Equals(p.MainModule.FileName, full,
                            StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch (Exception) { return true; }
                }
            }
            return false;
        }

        /// <summary>Records the launcher's own path in launcher.json in the
        /// data folder.</summary>
        private static void RememberOwnPath()
        {
            try
            {
                Directory.CreateDirectory(DataRoot());
                JavaScriptSerializer js = new JavaScriptSerializer();
                string json = js.Serialize(new Dictionary<string, string> {
                    { "path", Application.ExecutablePath } });
                // Overwritten on every start, written without a BOM; errors are ignored.
                File.WriteAllText(Path.Combine(DataRoot(), LauncherFile), json, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// STA thread for Windows Forms and the COM shell object used for the shortcut.
        /// </summary>
        [STAThread]
        static int Main()
        {
            try
            {
                return Run();
            }
            catch (Exception ex)
            {
                // Every exception that escapes Run ends here as one message box and exit code 1.
                MessageBox.Show("Не удалось запустить Riven Tool: " + ex.Message,
                    ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static int Run()
        {
            // Self-location decides the mode: any copy outside the data folder only performs setup
            // and exits.
            if (!SamePath(Application.ExecutablePath, SelfPath()))
            {
                Setup();
                return 0;
            }
            string dir = AppDir();
            // Order matters: legacy data is moved first, then a pending update is applied, and
            // only then is the resulting app folder checked.
            MigrateLegacy(); // for installs from before the new launcher
            RememberOwnPath();
            FinishPendingUpdate(dir);
            EnableTls();
            if (Installed(dir))
            {
                // A running app is not hashed and is treated as valid; Mismatch falls through to a
                // fresh install below.
                Integrity verdict = AppRunning(dir) ? Integrity.Ok : CheckIntegrity(dir);
                if (verdict == Integrity.Offline)
                {
                    MessageBox.Show("Не удалось проверить подлинность программы: нет связи с сервером. Проверьте подключение к интернету и запустите программу снова.",
                        ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
                if (verdict == Integrity.Ok) { Launch(dir); return 0; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            LoadForm form = new LoadForm();
            string error = null;
            // Install runs off the UI thread; the error text is captured by the closure and read
            // only after Application.Run returns.
            Thread worker = new Thread(() =>
            {
                try { Install(dir, form); }
                catch (LaunchError le) { error = le.Message; }
                catch (Exception ex) { error = "Непредвиденная ошибка: " + ex.Message; }
                form.Finish();
            });
            // Background thread, so it cannot keep the process alive after the form closes.
            worker.IsBackground = true;
            // The worker starts on Shown, so status updates begin only after the window is
            // visible.
            form.Shown += delegate { worker.Start(); };
            Application.Run(form);
            if (error != null)
            {
                MessageBox.Show(error, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            // Reached after a successful install, or after the form closes without an error being
            // recorded.
            Launch(dir);
            return 0;
        }

        /// <summary>
        /// Stored raw descriptor text, kept for integrity checks when the server cannot be reached.
        /// </summary>
        private static string CacheFile() { return Path.Combine(DataRoot(), "bootstrap.json"); }

        /// <summary>Signed descriptor from the last successful download; used
        /// to validate the home when the server cannot be reached.</summary>
        private static Dictionary<string, object> CachedBootstrap()
        {
            try
            {
                // The stored text goes through Signature.VerifiedPayload on every read; any
                // exception from reading or from that call yields null.
                return Signature.VerifiedPayload(File.ReadAllText(CacheFile(), Encoding.UTF8));
            }
            catch (Exception) { return null; }
        }
        private static void SaveBootstrap(string raw)
        {
            try
            {
                Directory.CreateDirectory(DataRoot());
                // The raw response text is stored rather than the parsed payload, so it can be
                // verified again when read.
                File.WriteAllText(CacheFile(), raw, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
        private static string ExpectedExeSha(Dictionary<string, object> p)
        {
            object t;
            // Only descriptors of type "bootstrap" are considered; a missing or non-string
            // exe_sha256 yields null.
            if (p == null || !p.TryGetValue("type", out t) || t as string != "bootstrap") return null;
            if (!p.TryGetValue("exe_sha256", out t)) return null;
            return t as string;
        }

        /// <summary>Key of the installed build: "version+bN" when the marker
        /// holds a build number, otherwise the plain version.</summary>
        internal static string InstalledKey(string dir)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> marker = js.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(dir, Marker), Encoding.UTF8));
                string version = (string)marker["version"];
                object b;
                // Example: version "2.1.0" with build 37 gives "2.1.0+b37"; a missing build, 0, or
                // a value that is not an int or long gives "2.1.0".
                long build = marker.TryGetValue("build", out b) && (b is int || b is long)
                    ? Convert.ToInt64(b) : 0;
                return build > 0
                    ? version + "+b" + build.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : version;
            }
            catch (Exception) { return null; }
        }

        /// <summary>"version=sha;..." from the descriptor, or null.</summary>
        internal static Dictionary<string, string> ExeShaMap(Dictionary<string, object> p)
        {
            object t;
            if (p == null || !p.TryGetValue("type", out t) || t as string != "bootstrap") return null;
            if (!p.TryGetValue("exe_sha256_by_version", out t) || !(t is string)) return null;
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Example: "2.1.0+b37=aa;2.0.0=bb" gives two entries; pairs without "=" or starting
            // with "=" are skipped, and a repeated key keeps its last value.
            foreach (string pair in ((string)t).Split(new char[] { ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) map[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            return map;
        }

        /// true = identical to the signed descriptor, false = definitely
        /// foreign or altered, null = the descriptor does not say this version.
        private static bool? Authentic(Dictionary<string, object> p, string key, string actual)
        {
            Dictionary<string, string> map = ExeShaMap(p);
            if (map != null)
            {
                string expected;
                // When the installed key is listed, only its exact hash is accepted.
                if (key != null && map.TryGetValue(key, out expected))
                    return expected == actual;
                return map.ContainsValue(actual); // an old pairing of a known version+sha
            }
            string legacy = ExpectedExeSha(p); // pre-sha_by_version descriptors
            // Without a per-version map, the single exe_sha256 decides; with neither field, the
            // answer is null.
            return legacy != null ? legacy == actual : (bool?)null;
        }

        /// <summary>
        /// Ok leads Run to launch, Mismatch to a reinstall, and Offline to a warning and exit code
        /// 1.
        /// </summary>
        internal enum Integrity { Ok, Mismatch, Offline }
        /// <summary>Checks the installed program against the signed server
        /// descriptor; a cached descriptor that already confirms the exe
        /// saves the round trip.</summary>
        internal static Integrity CheckIntegrity(string dir)
        {
            string exe = InstalledExe(dir);
            // No known exe in the folder counts as altered, so Run reinstalls.
            if (exe == null) return Integrity.Mismatch;
            string actual;
            string key = InstalledKey(dir);
            // An unreadable exe is also treated as altered.
            try { actual = Sha256(exe); }
            catch (Exception) { return Integrity.Mismatch; }
            // Cache first: no round trip needed when the cached signed
            // descriptor already confirms this exe.
            Dictionary<string, object> cached = CachedBootstrap();
            bool? known = cached == null ? null : Authentic(cached, key, actual);
            if (known == true) return Integrity.Ok;
            string raw;
            // A single request with a ten-second timeout and no retries, to keep startup short.
            try { raw = Get("/api/v1/updates/bootstrap", 10000); }
            catch (WebException) { return cached == null ? Integrity.Offline
                : known == false ? Integrity.Mismatch : Integrity.Ok; }
            Dictionary<string, object> p = Signature.VerifiedPayload(raw);
            // When the server reports the program as unavailable, the existing install is kept and
            // launched.
            if (p["type"] as string != "bootstrap" || !(p["available"] is bool)
                || !(bool)p["available"]) return Integrity.Ok;
            bool? verdict = Authentic(p, key, actual);
            if (verdict == false) return Integrity.Mismatch;
            // The descriptor is cached only when it positively confirms the exe, not when it is
            // silent about this version.
            if (verdict == true) SaveBootstrap(raw); // accepted: remember it for next time
            return Integrity.Ok;
        }

        private static string Get(string path, int timeout = 20000)
        {
            // Non-success HTTP statuses surface as WebException from GetResponse, which Retry and
            // callers treat as network failure.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Config.Setting("RIVEN_SERVER_URL", Config.ServerUrl) + path);
            r.UserAgent = "launcher/" + Config.Version; r.Timeout = timeout;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        internal static void Install(string target, LoadForm form)
        {
            form.Status("Подключение к серверу…", 0);
            string raw;
            Dictionary<string, object> p;
            try
            {
                // Only network errors are retried; a failure in VerifiedPayload propagates and
                // ends up in Run's "unexpected error" message.
                raw = Retry(() => Get("/api/v1/updates/bootstrap"), form);
                p = Signature.VerifiedPayload(raw);
            }
            catch (WebException we)
            {
                throw new LaunchError("Нет связи с сервером. Проверьте подключение к интернету и попробуйте снова.\n\n" + we.Message);
            }
            if (p["type"] as string != "bootstrap" || !(p["available"] is bool) || !(bool)p["available"])
                throw new LaunchError("Программа сейчас недоступна для загрузки. Попробуйте позже.");
            // Missing keys or wrong value types throw here and also become the "unexpected error"
            // message.
            long size = Convert.ToInt64(p["size"]);
            string sha = (string)p["sha256"], path = (string)p["download_path"];
            // The path must start with the download API prefix, so the package always comes from
            // the same host under that route.
            if (size <= 0 || size > MaxPackage || !path.StartsWith("/api/v1/updates/download/"))
                throw new LaunchError("Сервер прислал некорректные сведения о программе.");
            string part = PartPath();
            // Extraction goes to a sibling "app.new" folder, so the current app stays intact until
            // every check passes.
            string newDir = target + ".new";
            Directory.CreateDirectory(CacheDir());
            try
            {
                // Each retry restarts the download from zero, since Download recreates the part
                // file.
                try { Retry(() => { Download(path, part, size, form); return 0; }, form); }
                catch (WebException we) { throw new LaunchError("Загрузка прервалась. Проверьте подключение к интернету и попробуйте снова.\n\n" + we.Message); }
                catch (IOException ioe) { throw new LaunchError("Загрузка прервалась. Проверьте подключение к интернету и попробуйте снова.\n\n" + ioe.Message); }
                form.Status("Проверка файла…", 0.93);
                // Both the exact byte count and the package hash must match the signed descriptor.
                if (new FileInfo(part).Length != size || Sha256(part) != sha)
                    throw new LaunchError("Загруженный файл повреждён. Попробуйте снова.");
                form.Status("Распаковка…", 0.95);
                // A leftover folder from an earlier failed run is cleared before extraction.
                if (Directory.Exists(newDir)) Directory.Delete(newDir, true);
                Extract(part, newDir);
                // The unpacked tree must carry our product marker and a known exe.
                if (!Installed(newDir))
                    throw new LaunchError("Файл программы неполный. Попробуйте позже.");
                // When the descriptor names an exe hash, the unpacked exe must match it as well.
                string expectedExe = ExpectedExeSha(p);
                if (expectedExe != null && Sha256(InstalledExe(newDir)) != expectedExe)
                    throw new LaunchError("Файл программы не совпал с выпущенным. Попробуйте позже.");
                // Checked only now, just before the old app folder is deleted.
                if (AppRunning(target)) throw new LaunchError("Программа уже запущена. Закройте её и запустите загрузчик снова.");
                // The old folder is deleted before the move because Directory.Move needs a free
                // target.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(newDir, target);
                SaveBootstrap(raw); // verified home: remember for offline checks
                form.Status("Запуск…", 1);
            }
            finally
            {
                // Runs on success and failure alike: the part file and any unmoved "app.new"
                // folder are removed.
                try { File.Delete(part); } catch (Exception) { }
                try { if (Directory.Exists(newDir)) Directory.Delete(newDir, true); } catch (Exception) { }
            }
        }

        private static void Download(string path, string file, long size, LoadForm form)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Config.Setting("RIVEN_SERVER_URL", Config.ServerUrl) + path);
            r.UserAgent = "launcher/" + Config.Version; r.Timeout = 60000; r.ReadWriteTimeout = 60000;
            using (WebResponse resp = r.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = File.Create(file))
            {
                // 256 KiB read buffer.
                byte[] buffer = new byte[262144];
                long got = 0; int n;
                while ((n = rs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    got += n;
                    // More bytes than announced is a LaunchError, which Retry does not retry.
                    if (got > size) throw new LaunchError("Размер загрузки больше ожидаемого. Попробуйте снова.");
                    fs.Write(buffer, 0, n);
                    // Progress uses the first 90% of the bar; example: 150 MiB of 300 MiB shows
                    // "150 из 300 МБ" at 0.45.
                    form.Status(String.Format("Загрузка программы… {0} из {1} МБ", got >> 20, size >> 20),
                        0.9 * got / size);
                }
                // A short stream throws WebException, so Retry tries the download again.
                if (got < size) throw new WebException("Соединение закрыто раньше времени");
            }
        }

        /// <summary>Retries network failures only, for five minutes at
        /// most; then the error is passed on.</summary>
        private static T Retry<T>(Func<T> action, LoadForm form)
        {
            // Waits grow 5, 10, 20, 30, 30, then 60 seconds for every later attempt.
            int[] delays = new int[] { 5, 10, 20, 30, 30, 60 };
            int waited = 0, attempt = 0;
            while (true)
            {
                try { return action(); }
                catch (Exception ex)
                {
                    // IOException counts as a network error only when it wraps a WebException or a
                    // SocketException; LaunchError and all other errors are rethrown at once.
                    bool network = ex is WebException
                        || ex is IOException && (ex.InnerException is WebException
                            || ex.InnerException is System.Net.Sockets.SocketException);
                    if (!network || waited >= 300) throw;
                    // Each wait is capped by the remaining budget: 5+10+20+30+30+60+60+60 = 275 s,
                    // then 25 s reaches 300, and the next failure is rethrown.
                    int delay = Math.Min(delays[Math.Min(attempt++, delays.Length - 1)], 300 - waited);
                    for (int left = delay; left > 0; left--)
                    {
                        form.Status("Нет связи с сервером, повтор через " + left + " с…", 0);
                        Thread.Sleep(1000);
                        waited++;
                    }
                }
            }
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                StringBuilder sb = new StringBuilder();
                // Lowercase hex with 64 characters; callers compare it by exact string equality,
                // so descriptor hashes must also be lowercase.
                foreach (byte x in sha.ComputeHash(fs)) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void Extract(string zip, string dest)
        {
            // Trailing separator so the prefix test rejects siblings such as "app.new2".
            string fullDest = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    // A rooted or "../" entry name resolves outside dest and throws; entries
                    // already written are removed by Install's finally.
                    string target = Path.GetFullPath(Path.Combine(dest, e.FullName));
                    if (!target.StartsWith(fullDest, StringComparison.OrdinalIgnoreCase))
                        throw new LaunchError("Файл программы содержит недопустимые пути.");
                    // Names ending in a slash are folder entries; file entries get their parent
                    // folder created and overwrite any existing file.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target, true); }
                }
            }
        }
    }
}
