/*
 * Starts one of the app's two copies: a Windows service install under Program Files, or a per-user
 * portable copy unpacked from the embedded zip. Main picks the path. Matches and Extract compare
 * and unpack the zip, StopProcesses clears out running copies, and Configure writes the system
 * proxy into the user config. With an installed service, a launch that finds old files, a changed
 * proxy or a stopped service reruns this exe elevated with --upgrade. Upgrade swaps the install
 * folder for a fresh copy and rolls back if any step fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Launcher {
    private const string App = "GaldaLin";
    private const string Package = "1.5.1-20261019";
    private static readonly string Installed = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), App);
    /// <summary>
    /// Each package version gets its own folder, so a running copy of another version never shares
    /// files with this one.
    /// </summary>
    private static readonly string Portable = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        App, "versions", Package);
    private static readonly string UserConfig = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App, "config");
    private static readonly string ServiceConfig = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        @"ServiceProfiles\LocalService\AppData\Roaming", App, "config");
    /// <summary>
    /// UTF-8 without a byte order mark, used for every file this class writes.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    [STAThread]
    private static int Main(string[] args) {
        bool upgrade = args.Length == 1 && args[0] == "--upgrade";
        // The mutex name differs by mode. The launching process still holds its mutex while it
        // waits for the elevated --upgrade child, and the child must not be blocked by it. A
        // second instance in the same mode exits quietly with 0.
        using (var single = new Mutex(false, @"Local\GaldaLin-Package-" + (upgrade ? "upgrade" : "launch"))) {
            try {
                if (!single.WaitOne(0)) {
                    return 0;
                }
                // Only three argument forms are accepted: none, --upgrade or --prepare-only.
                // Anything else ends in the error dialog with exit code 1.
                if (args.Length > 1 || (args.Length == 1 && !upgrade && args[0] != "--prepare-only")) {
                    throw new ArgumentException("Ukjent oppstartsvalg.");
                }
                string proxy = ResolveProxy();
                if (upgrade) {
                    if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
                        throw new InvalidOperationException("Oppdateringen krever administratorrettigheter.");
                    }
                    Upgrade(proxy);
                    return 0;
                }
                // --prepare-only unpacks the portable copy and writes the user config, but
                // launches nothing.
                if (args.Length == 1) {
                    Extract(Portable);
                    Configure(UserConfig, proxy);
                    return 0;
                }
                string target;
                if (HasInstalledService()) {
                    string proxyFile = Path.Combine(Installed, "alvorio-package-proxy.txt");
                    // The marker file holds the proxy that was in effect at the last upgrade, with
                    // an empty string for no proxy. A mismatch here forces a reinstall so the
                    // service config follows the current proxy.
                    bool needsUpgrade = !Matches(Installed) || !File.Exists(proxyFile) ||
                        File.ReadAllText(proxyFile) != (proxy ?? "");
                    using (var service = new ServiceController(App)) {
                        needsUpgrade |= service.Status != ServiceControllerStatus.Running;
                    }
                    if (needsUpgrade) {
                        var elevated = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--upgrade") {
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        // If the elevation prompt is declined, Process.Start throws and the catch
                        // below shows the dialog. A nonzero exit from the child is passed on
                        // unchanged.
                        using (var process = Process.Start(elevated)) {
                            process.WaitForExit();
                            if (process.ExitCode != 0) {
                                return process.ExitCode;
                            }
                        }
                    }
                    // Kills only app processes running from the per-user folder, such as portable
                    // copies, so that the installed copy is the one in use.
                    StopProcesses(Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), App));
                    target = Installed;
                } else {
                    // The config counts as unchanged when rewriting its proxy section would give
                    // back the same text. Only then may a running copy from this version's folder
                    // be kept.
                    bool unchanged = Matches(Portable) &&
                        NetworkText(ReadConfig(UserConfig), proxy) == ReadConfig(UserConfig);
                    StopProcesses(Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), App),
                        unchanged ? Portable : null);
                    Extract(Portable);
                    target = Portable;
                }
                Configure(UserConfig, proxy);
                var start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(target, "GaldaLin.exe"))) {
                    WorkingDirectory = target,
                    UseShellExecute = false
                };
                Process.Start(start);
                return 0;
            } catch (Exception ex) {
                MessageBox.Show(
                    "GaldaLin kunne ikke starte. Kontakt Alvorio hvis problemet fortsetter.\n\n" +
                    ex.Message, "GaldaLin", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    internal static string ResolveProxy() {
        var target = new Uri("https://rd.alvorio.example/ws/id");
        var proxy = WebRequest.GetSystemWebProxy();
        Uri resolved = proxy.GetProxy(target);
        if (resolved == null || resolved == target || proxy.IsBypassed(target)) {
            return null;
        }
        // Proxies that are not HTTP or HTTPS, or that carry credentials in the URI, cannot be
        // written to the config and are refused.
        if (resolved.Scheme != Uri.UriSchemeHttp && resolved.Scheme != Uri.UriSchemeHttps ||
                resolved.UserInfo.Length != 0) {
            throw new InvalidOperationException("Nettverkets proxyinnstillinger støttes ikke. Kontakt Alvorio.");
        }
        return resolved.GetLeftPart(UriPartial.Authority);
    }

    private static string ConfigFile(string root) { return Path.Combine(root, "GaldaLin2.toml"); }
    private static string ReadConfig(string root) {
        // A missing file reads as a bare options table, so callers always get TOML text to work
        // on.
        return File.Exists(ConfigFile(root)) ? File.ReadAllText(ConfigFile(root)) : "[options]\n";
    }

    /// <summary>
    /// Removes any [socks] table, up to the next line that starts with "[" or the end of the text,
    /// and every allow-insecure-tls-fallback line. If there is a proxy, it then adds a fresh
    /// [socks] table. Running it twice with the same proxy gives the same text, which lets Main use
    /// it as a change test.
    /// </summary>
    internal static string NetworkText(string text, string proxy) {
        text = Regex.Replace(text, @"(?ms)^\[socks\][^\r\n]*\r?\n.*?(?=^\[|\z)", "");
        text = Regex.Replace(text, @"(?m)^allow-insecure-tls-fallback\s*=.*(?:\r?\n|$)", "");
        if (proxy != null) {
            // Escapes backslashes and quotes so the value stays inside a TOML basic string.
            string value = proxy.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string section = "[socks]\nproxy = \"" + value + "\"\nusername = ''\npassword = ''\n\n";
            var table = Regex.Match(text, @"(?m)^\[");
            text = table.Success ? text.Insert(table.Index, section) : text.TrimEnd() + "\n\n" + section;
        }
        return text;
    }

    private static void Configure(string root, string proxy) {
        string original = ReadConfig(root);
        string updated = NetworkText(original, proxy);
        // Skips the write when nothing changed and the file already exists. A missing file is
        // still created, holding the default text.
        if (updated == original && File.Exists(ConfigFile(root))) {
            return;
        }
        Directory.CreateDirectory(root);
        // Writes to a uniquely named temporary file first, then swaps it in, so a reader never
        // sees a half-written config.
        string temp = ConfigFile(root) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, updated, Utf8);
        if (File.Exists(ConfigFile(root))) {
            File.Replace(temp, ConfigFile(root), null);
        } else {
            File.Move(temp, ConfigFile(root));
        }
    }

    private static ZipArchive Payload() {
        return new ZipArchive(Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Payload.zip"), ZipArchiveMode.Read);
    }

    private static string EntryPath(string root, ZipArchiveEntry entry) {
        // Rejects entries whose path resolves outside root, such as "..\x.dll". Adding the
        // separator stops a sibling folder that shares the prefix from passing.
        string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
        if (!path.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("Ugyldig programpakke.");
        }
        return path;
    }

    private static bool SameFile(string path, ZipArchiveEntry entry) {
        // Files whose size differs are rejected without hashing. Only files of equal length are
        // compared by SHA-256.
        if (!File.Exists(path) || new FileInfo(path).Length != entry.Length) {
            return false;
        }
        using (var sha = SHA256.Create()) {
            using (var existing = File.OpenRead(path))
            using (var expected = entry.Open()) {
                return Convert.ToBase64String(sha.ComputeHash(existing)) ==
                       Convert.ToBase64String(sha.ComputeHash(expected));
            }
        }
    }

    /// <summary>
    /// True when every zip entry exists under root with identical content. Extra files under root
    /// are not checked.
    /// </summary>
    internal static bool Matches(string root) {
        using (var package = Payload()) {
            foreach (var entry in package.Entries) {
                if (!SameFile(EntryPath(root, entry), entry)) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Rewrites only the files that differ from the zip and leaves extra files alone. It then
    /// checks the whole tree again and throws if any file still differs.
    /// </summary>
    internal static void Extract(string root) {
        using (var package = Payload()) {
            foreach (var entry in package.Entries) {
                string path = EntryPath(root, entry);
                if (SameFile(path, entry)) {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var source = entry.Open())
                using (var destination = File.Create(path)) {
                    source.CopyTo(destination);
                }
            }
        }
        if (!Matches(root)) {
            throw new InvalidDataException("Kontrollen av programfilene mislyktes.");
        }
    }

    private static bool HasInstalledService() {
        // No service key means no install, so the portable path is used. A service whose ImagePath
        // is not this exact quoted install path with --service is an unknown install, and that
        // stops the launch.
        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + App)) {
            if (key == null) {
                return false;
            }
            string expected = "\"" + Path.Combine(Installed, "GaldaLin.exe") + "\" --service";
            if (!string.Equals(Convert.ToString(key.GetValue("ImagePath")), expected,
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("En annen installasjon av GaldaLin finnes. Kontakt Alvorio for oppdatering.");
            }
            return true;
        }
    }

    private static void StopProcesses(string root, string keep = null) {
        foreach (var process in Process.GetProcessesByName(App)) {
            using (process) {
                // The launcher may share the app's process name, so it must never kill itself.
                if (process.Id == Process.GetCurrentProcess().Id) {
                    continue;
                }
                string path;
                try {
                    // Processes whose module path can't be read, because access is denied or the
                    // process has exited, are skipped rather than killed.
                    path = process.MainModule.FileName;
                } catch (Win32Exception) {
                    continue;
                } catch (InvalidOperationException) {
                    continue;
                }
                if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        (keep != null && path.StartsWith(keep + Path.DirectorySeparatorChar,
                         StringComparison.OrdinalIgnoreCase))) {
                    continue;
                }
                // A kill that fails only because the process has already exited is ignored. Any
                // other failure is rethrown.
                try {
                    process.Kill();
                } catch (InvalidOperationException) {
                    if (!process.HasExited) {
                        throw;
                    }
                } catch (Win32Exception) {
                    if (!process.HasExited) {
                        throw;
                    }
                }
                // Waits up to 10 seconds for the files to be released before giving up.
                if (!process.WaitForExit(10000)) {
                    throw new IOException("GaldaLin bruker fortsatt programfilene.");
                }
            }
        }
    }

    private static void Upgrade(string proxy) {
        if (!HasInstalledService()) {
            throw new InvalidOperationException("Fant ingen installasjon som kan oppdateres.");
        }
        // The backup folder sits next to the install, named with the UTC time to the second.
        string backup = Installed + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        // The service config is saved before any change so a rollback can restore its exact text.
        // If the file was missing, the default text is saved.
        string savedConfig = ReadConfig(ServiceConfig);
        bool moved = false;
        using (var controller = new ServiceController(App)) {
            try {
                if (controller.Status != ServiceControllerStatus.Stopped) {
                    controller.Stop();
                }
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                StopProcesses(Installed);
                // The old install is moved aside rather than overwritten, so it can be restored
                // whole. After this step, moved tells the catch block to restore it.
                Directory.Move(Installed, backup);
                moved = true;
                Extract(Installed);
                Configure(ServiceConfig, proxy);
                // The marker is written only after the new files and config are in place. Main
                // compares it at the next launch.
                File.WriteAllText(Path.Combine(Installed, "alvorio-package-proxy.txt"), proxy ?? "", Utf8);
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            } catch {
                // On failure after the move, the partial install is stopped and deleted, and the
                // backup and saved config are put back. In every failure case the service is then
                // restarted if it is stopped, and the error is rethrown, so Main shows the dialog
                // and exits with 1.
                if (moved) {
                    controller.Refresh();
                    if (controller.Status != ServiceControllerStatus.Stopped) {
                        controller.Stop();
                    }
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    StopProcesses(Installed);
                    if (Directory.Exists(Installed)) {
                        Directory.Delete(Installed, true);
                    }
                    Directory.Move(backup, Installed);
                    Directory.CreateDirectory(ServiceConfig);
                    File.WriteAllText(ConfigFile(ServiceConfig), savedConfig, Utf8);
                }
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Stopped) {
                    controller.Start();
                }
                throw;
            }
        }
    }
}
