/*
 * Each test gets its own temporary work folder, made in the constructor and deleted in Dispose.
 * Run starts SETUP.exe, or the uninstall.exe it installs, under mono with PATH, library paths, the
 * registry store and TMPDIR pointed at the stubs and that folder. The tests then check exit codes,
 * console text, installed files, the text-format shortcut files and the registry values file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Runs the built SETUP.exe under mono as the README's start command does, in a new working folder
// that also holds the registry store and the temp folder.
public class SetupTests : IDisposable
{
    static readonly string Root = FindRoot();
    readonly string work = Path.Combine(Path.GetTempPath(), "setup_test_" + Guid.NewGuid().ToString("N"));
    readonly string tmp;
    readonly string keyDir;

    public SetupTests()
    {
        tmp = Path.Combine(work, "tmp");
        Directory.CreateDirectory(tmp);
        // The key path is lower-case and sits under work/registry, which Run passes as
        // MONO_REGISTRY_PATH, so keys the installer writes land here.
        keyDir = Path.Combine(work, "registry", "LocalMachine", "software", "microsoft", "windows",
                              "currentversion", "uninstall", "mousecenter");
    }

    public void Dispose()
    {
        // A recursive delete removes the installed app, registry store and temp files in one step.
        Directory.Delete(work, true);
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        // Walks up from the test binary folder, so the tests must run from somewhere below the
        // folder that holds stubs.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    (int code, string output) Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = work, RedirectStandardOutput = true };
        psi.ArgumentList.Add(exe);
        foreach (string a in args)
            psi.ArgumentList.Add(a);
        // Putting stubs first makes any command the programs spawn resolve there before system
        // ones.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + psi.Environment["PATH"];
        psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin");
        psi.Environment["MONO_PATH"] = Path.Combine(Root, "stubs", "bin");
        psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(work, "registry");
        psi.Environment["TMPDIR"] = tmp;
        using (Process p = Process.Start(psi))
        {
            // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
            // child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    (int code, string output) Install(params string[] args)
    {
        return Run(Path.Combine(Root, "src", "bin", "Release", "net48", "SETUP.exe"), args);
    }

    string InWork(string name)
    {
        return Path.Combine(work, name);
    }

    [Fact]
    public void InstallFailsWithErrorBoxWhenFolderCannotBeMade()
    {
        // A plain file named MouseCenter occupies the install folder path, so the folder cannot be
        // created.
        File.WriteAllText(InWork("MouseCenter"), "");

        var (code, output) = Install();

        Assert.Equal(1, code);
        Assert.Contains("[MouseCenter] MouseCenter install failed:", output);
    }

    [Fact]
    public void InstallTwiceLeavesAppUninstallerShortcutsAndKey()
    {
        // One run with /quiet, then one with no arguments, so the second run installs over the
        // first.
        foreach (string[] args in new[] { new[] { "/quiet" }, new string[0] })
        {
            var (code, output) = Install(args);
            Assert.Equal(0, code);
            Assert.Contains("[MouseCenter] MouseCenter 安装完成。", output);
        }

        Assert.True(File.Exists(InWork("MouseCenter/MouseCenter.exe")));
        Assert.True(File.Exists(InWork("MouseCenter/uninstall.exe")));
        // Single fails if the shortcut has no TargetPath line or has more than one.
        string target = File.ReadAllLines(InWork("MouseCenter.lnk")).Single(l => l.StartsWith("TargetPath="));
        Assert.EndsWith("MouseCenter.exe", target);
        Assert.Contains("Arguments=/uninstall", File.ReadAllLines(InWork("MouseCenter/Uninstall MouseCenter.lnk")));
        string values = File.ReadAllText(Path.Combine(keyDir, "values.xml"));
        Assert.Contains("\"DisplayName\"", values);
        Assert.Contains("\"UninstallString\"", values);
    }

    [Fact]
    public void UninstallStopsAppAndRemovesEverything()
    {
        Assert.Equal(0, Install().code);
        string fakeApp = Path.Combine(tmp, "MouseCenter");
        // A copy of sleep named MouseCenter runs for 60 seconds, and the uninstaller must end it
        // within the 5-second wait.
        File.Copy("/bin/sleep", fakeApp);
        using Process app = Process.Start(fakeApp, "60");

        var (code, output) = Run(InWork("MouseCenter/uninstall.exe"), "/UNINSTALL");

        Assert.Equal(0, code);
        Assert.Contains("[MouseCenter] MouseCenter 已卸载。", output);
        Assert.True(app.WaitForExit(5000));
        Assert.False(File.Exists(InWork("MouseCenter.lnk")));
        Assert.False(Directory.Exists(InWork("MouseCenter")));
        Assert.False(Directory.Exists(keyDir));
        // Cleanup scripts may still exist after uninstall.exe exits, so this polls for up to 150 ×
        // 100 ms = 15 seconds.
        for (int i = 0; i < 150 && Directory.GetFiles(tmp, "mc_cleanup_*.cmd").Length > 0; i++)
            Thread.Sleep(100);
        Assert.Empty(Directory.GetFiles(tmp, "mc_cleanup_*.cmd"));
    }
}
