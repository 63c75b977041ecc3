using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Xunit;

// Each test runs the built launcher as a user does, in a folder of its own that holds its
// data, config, registry and working folder; a client's line is "GaldaLin <folder> [<args>] <pid>".
public class LauncherTests : IDisposable {
    private readonly string dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    private string limit = "";
    private string Versions { get { return Path.Combine(dir, "data", "GaldaLin", "versions", "1.5.1-20261019"); } }
    private string Config { get { return Path.Combine(dir, "config", "GaldaLin", "config", "GaldaLin2.toml"); } }
    private string Installed { get { return Path.Combine(dir, "GaldaLin"); } }

    public LauncherTests() {
        Directory.CreateDirectory(dir);
    }

    public void Dispose() {
        Process.Start("xdotool", "search --name ^GaldaLin$ windowkill %@").WaitForExit();
        foreach (var client in Clients()) {
            Process.Start("kill", client.Split(' ').Last()).WaitForExit();
        }
        Directory.Delete(dir, true);
    }

    private string[] Clients() {
        string log = Path.Combine(dir, "out.txt");
        return File.Exists(log) ? File.ReadAllLines(log).Where(line => line.StartsWith("GaldaLin ")).ToArray() : new string[0];
    }

    private string[] WaitForClients(int count) {
        for (int i = 0; i < 100 && Clients().Length < count; i++) {
            Thread.Sleep(200);
        }
        Thread.Sleep(500);
        return Clients();
    }

    private int Run(string proxy, bool dialog, params string[] args) {
        var start = new ProcessStartInfo("/bin/sh", "-c '" + limit + "exec mono \"$0\" \"$@\" >>out.txt 2>&1' " +
            typeof(Launcher).Assembly.Location + " " + string.Join(" ", args)) {
            WorkingDirectory = dir,
            UseShellExecute = false
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
        start.EnvironmentVariables["http_proxy"] = proxy ?? "";
        using (var launcher = Process.Start(start)) {
            if (dialog) {
                var answer = Process.Start("timeout", "30 xdotool search --sync --name ^GaldaLin$ key --window %1 Return");
                answer.WaitForExit();
                Assert.Equal(0, answer.ExitCode);
            }
            Assert.True(launcher.WaitForExit(60000), "the launcher did not end");
            return launcher.ExitCode;
        }
    }

    private void Register(string imagePath) {
        string key = Path.Combine(dir, "registry", "LocalMachine", "system", "currentcontrolset", "services", "galdalin");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"ImagePath\" type=\"string\">" +
            SecurityElement.Escape(imagePath) + "</value></values>");
        Directory.CreateDirectory(Installed);
        File.WriteAllText(Path.Combine(Installed, "GaldaLin.exe"), "old");
    }

    [Fact]
    public void LaunchWithoutServiceUnpacksConfiguresAndStartsTheClient() {
        Assert.Equal(0, Run(null, false));
        Assert.Equal(new[] { "GaldaLin " + Versions + "/ []" }, WaitForClients(1).Select(c => c.Remove(c.LastIndexOf(' '))));
        Assert.True(File.Exists(Path.Combine(Versions, "GaldaLin.exe")));
        Assert.Equal("[options]\n", File.ReadAllText(Config));
    }

    [Fact]
    public void PrepareOnlyUnpacksAndConfiguresButStartsNothing() {
        Assert.Equal(0, Run(null, false, "--prepare-only"));
        Assert.True(Launcher.Matches(Versions));
        Assert.True(File.Exists(Config));
        Assert.Empty(WaitForClients(0));
    }

    [Fact]
    public void SystemProxyBecomesTheSocksSection() {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.WriteAllText(Config, "allow-insecure-tls-fallback = true\n[socks]\nproxy = \"old\"\n\n[options]\nx = 1\n");
        Assert.Equal(0, Run("http://127.0.0.1:3128", false, "--prepare-only"));
        Assert.Equal("[socks]\nproxy = \"http://127.0.0.1:3128\"\nusername = ''\npassword = ''\n\n[options]\nx = 1\n",
            File.ReadAllText(Config));
    }

    [Theory]
    [InlineData(null, null, "--unknown")]
    [InlineData("http://user:secret@127.0.0.1:3128", null)]
    [InlineData(null, "\"Other/Other.exe\" --service", "--upgrade")]
    [InlineData(null, null, "--upgrade")]
    public void ErrorsShowTheDialogAndChangeNothing(string proxy, string imagePath, params string[] args) {
        if (imagePath != null) {
            Register(imagePath);
        }
        Assert.Equal(1, Run(proxy, true, args));
        Assert.False(File.Exists(Config));
        Assert.Empty(Directory.GetDirectories(dir, "GaldaLin.backup-*"));
        Assert.Empty(WaitForClients(0));
    }

    [Fact]
    public void LaunchWithOutdatedServiceUpgradesItAndStartsTheInstalledClient() {
        Register("\"GaldaLin/GaldaLin.exe\" --service");
        Assert.Equal(0, Run("http://127.0.0.1:3128", false));
        var clients = WaitForClients(2).Select(c => c.Remove(c.LastIndexOf(' '))).OrderBy(c => c);
        Assert.Equal(new[] { "GaldaLin " + Installed + "/ []", "GaldaLin " + Installed + "/ [--service]" }, clients);
        Assert.Equal("http://127.0.0.1:3128", File.ReadAllText(Path.Combine(Installed, "alvorio-package-proxy.txt")));
        Assert.True(Launcher.Matches(Installed));
        string backup = Directory.GetDirectories(dir, "GaldaLin.backup-*").Single();
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "GaldaLin.exe")));

        // Up to date and running: no second upgrade, only the user's client.
        Assert.Equal(0, Run("http://127.0.0.1:3128", false));
        Assert.Equal(3, WaitForClients(3).Length);
        Assert.Single(Directory.GetDirectories(dir, "GaldaLin.backup-*"));
    }

    [Fact]
    public void FailedUpgradeRestoresTheInstallationAndRestartsTheService() {
        Register("\"GaldaLin/GaldaLin.exe\" --service");
        Launcher.Extract(Installed);
        File.WriteAllText(Path.Combine(Installed, "old.txt"), "old");
        limit = "trap \"\" XFSZ; ulimit -f 4; "; // the payload's GaldaLin.exe is larger: unpacking fails
        Assert.Equal(1, Run(null, true, "--upgrade"));
        Assert.True(File.Exists(Path.Combine(Installed, "old.txt")));
        Assert.Empty(Directory.GetDirectories(dir, "GaldaLin.backup-*"));
        Assert.Equal(new[] { "GaldaLin " + Installed + "/ [--service]" }, WaitForClients(1).Select(c => c.Remove(c.LastIndexOf(' '))));
    }

    [Fact]
    public void NetworkTextWithoutAnyTableAppendsTheSection() {
        Assert.Equal("a = 1\n\n[socks]\nproxy = \"http://p:1\"\nusername = ''\npassword = ''\n\n",
            Launcher.NetworkText("a = 1\nallow-insecure-tls-fallback = true\n", "http://p:1"));
    }

    [Fact]
    public void ExtractRepairsAChangedFile() {
        Launcher.Extract(dir);
        File.WriteAllText(Path.Combine(dir, "GaldaLin.exe"), "changed");
        Assert.False(Launcher.Matches(dir));
        Launcher.Extract(dir);
        Assert.True(Launcher.Matches(dir));
    }
}
