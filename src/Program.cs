using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// MouseCenter installer/uninstaller.
///
/// Install:   SETUP.exe              -> extracts app to Program Files\MouseCenter,
///                                     creates shortcuts + registry + uninstaller
/// Uninstall: SETUP.exe /uninstall   -> removes files, shortcuts, registry;
///                                     self-deletes after exit
/// </summary>
internal class Program
{
    private const string AppName = "MouseCenter";
    private const string ExeName = "MouseCenter.exe";
    private const string UninstName = "uninstall.exe";
    private const string RegKey =
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MouseCenter";

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
    const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    [STAThread]
    static int Main(string[] args)
    {
        // Only /uninstall is recognised, in any letter case; all other arguments are ignored.
        bool isUninstall = false;
        foreach (string a in args)
            if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                isUninstall = true;

        try
        {
            if (isUninstall)
                DoUninstall();
            else
                DoInstall();
            // The exit code is 0 on success and 1 after any exception; an error box is shown
            // first.
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox(IntPtr.Zero,
                "MouseCenter " + (isUninstall ? "uninstall" : "install") +
                " failed:\n" + ex.Message,
                AppName, 0x10 /* MB_ICONERROR */);
            return 1;
        }
    }

    // --- Install -------------------------------------------------------------

    static string InstallDir()
    {
        // Install and uninstall both use this one path, so they always agree on the folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            AppName);
    }

    static void DoInstall()
    {
        string dir = InstallDir();
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // Extract app payload from embedded resource
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream rs = asm.GetManifestResourceStream("pkg/app.zip"))
        {
            if (rs == null)
                throw new Exception("Embedded resource pkg/app.zip not found.");

            using (ZipArchive zip = new ZipArchive(rs, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string outPath = Path.Combine(dir, entry.FullName);
                    // Entries whose names end in a separator are directory entries and carry no
                    // data.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(outPath);
                        continue;
                    }
                    // Archives may omit directory entries, so each file's parent folder is created
                    // before extraction.
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    // Overwrite is on so installing again over an existing copy replaces its
                    // files.
                    entry.ExtractToFile(outPath, true);
                }
            }
        }

        string appExe = Path.Combine(dir, ExeName);
        if (!File.Exists(appExe))
            throw new Exception("MouseCenter.exe not found after extraction.");

        // Copy self as uninstaller
        string uninstExe = Path.Combine(dir, UninstName);
        // The uninstaller is this same executable, which takes the uninstall branch when started
        // with /uninstall.
        File.Copy(asm.Location, uninstExe, true);

        // ------- Desktop shortcut ------------------------------------------
        string desktopLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            "MouseCenter.lnk");
        // Startup shortcut (auto-launch on every logon)
        string startupLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            "MouseCenter.lnk");

        // The path is quoted because the program files folder usually contains a space.
        string uninstCmd = "\"" + uninstExe + "\" /uninstall";

        CreateShortcut(desktopLnk, appExe, dir, 1 /*Normal*/, null);
        // Window style 7 starts the app minimized at logon.
        CreateShortcut(startupLnk, appExe, dir, 7 /*Minimized*/, null);

        // Start-menu folder
        string startDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            AppName);
        if (!Directory.Exists(startDir))
            Directory.CreateDirectory(startDir);

        CreateShortcut(Path.Combine(startDir, "MouseCenter.lnk"), appExe, dir, 1, null);
        CreateShortcut(Path.Combine(startDir, "Uninstall MouseCenter.lnk"),
                       uninstExe, dir, 1, "/uninstall");

        // ------- Registry entries for Add/Remove Programs ------------------
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegKey))
        {
            key.SetValue("DisplayName", AppName);
            key.SetValue("UninstallString", uninstCmd);
            key.SetValue("QuietUninstallString", uninstCmd);
            key.SetValue("DisplayIcon", appExe + ",0");
            key.SetValue("Publisher", AppName);
            key.SetValue("DisplayVersion", "1.0.0");
            key.SetValue("InstallLocation", dir);
            // These DWORD flags hide the Modify and Repair options in the installed-programs list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        MessageBox(IntPtr.Zero,
            "MouseCenter 安装完成。", AppName, 0x40 /* MB_ICONINFORMATION */);
    }

    // --- Uninstall -----------------------------------------------------------

    static void DoUninstall()
    {
        string dir = InstallDir();
        string uninst = Path.Combine(dir, UninstName);

        // Kill running instance
        try
        {
            // Running instances are stopped first so their files are not locked during cleanup;
            // any failure here is ignored.
            foreach (var p in Process.GetProcessesByName(AppName))
                p.Kill();
        }
        catch { }

        // Remove shortcuts
        SafeDelete(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            "MouseCenter.lnk"));
        SafeDelete(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            "MouseCenter.lnk"));
        SafeDeleteDir(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            AppName));

        // Remove registry
        try { Registry.LocalMachine.DeleteSubKeyTree(RegKey); } catch { }

        // Self-delete: schedule after exit
        ScheduleSelfCleanup(dir, uninst);

        MessageBox(IntPtr.Zero,
            "MouseCenter 已卸载。", AppName, 0x40 /* MB_ICONINFORMATION */);
    }

    /// <summary>
    /// Can't delete own exe while running.  Use a cmd helper that waits
    /// for us to exit, then removes install dir + itself.  Only when the
    /// helper can't be started, registers a reboot-time delete as fallback.
    /// </summary>
    static void ScheduleSelfCleanup(string dir, string uninst)
    {
        try
        {
            string helper = Path.Combine(Path.GetTempPath(),
                "mc_cleanup_" + Guid.NewGuid().ToString("N") + ".cmd");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine(":retry");
            // The uninstaller running from this folder keeps its exe locked until it exits, so the
            // helper retries rmdir until the folder is gone, pausing about one second between
            // tries via a two-ping wait.
            sb.AppendLine("rmdir /s /q \"" + dir + "\" >nul 2>nul");
            sb.AppendLine("if exist \"" + dir + "\" (");
            sb.AppendLine("  ping -n 2 127.0.0.1 >nul");
            sb.AppendLine("  goto retry");
            sb.AppendLine(")");
            // %~f0 is the script's own full path, so the helper removes itself once the folder is
            // gone.
            sb.AppendLine("del \"%~f0\" >nul 2>nul");

            File.WriteAllText(helper, sb.ToString());

            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + helper + "\"");
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            // The helper runs from the folder above the install folder: a current folder inside it
            // would keep rmdir from removing it.
            psi.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(dir));
            Process.Start(psi);
            // A reboot-time delete left pending would remove a reinstall made before that reboot.
            return;
        }
        catch { }

        // Fallback when the helper could not be started: delete at next reboot
        try { MoveFileEx(uninst, null, MOVEFILE_DELAY_UNTIL_REBOOT); } catch { }
        try
        {
            string dest = Path.Combine(Path.GetTempPath(),
                "MouseCenter_removed_" + Guid.NewGuid().ToString("N"));
            // At the next reboot the install folder is moved into the temp folder rather than
            // deleted.
            MoveFileEx(dir, dest, MOVEFILE_DELAY_UNTIL_REBOOT);
        }
        catch { }
    }

    // --- Helpers -------------------------------------------------------------

    static void CreateShortcut(string path, string target, string workingDir,
                               int windowStyle, string arguments)
    {
        // The shell object is created by ProgID and called late-bound through dynamic.
        // Where COM activation is missing, as under Mono, the WScript assembly's WScript.Shell class stands in.
        Type t = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(t);
        dynamic lnk = shell.CreateShortcut(path);
        lnk.TargetPath = target;
        lnk.WorkingDirectory = workingDir;
        lnk.WindowStyle = windowStyle;
        lnk.IconLocation = target + ",0";
        lnk.Description = AppName;
        if (!string.IsNullOrEmpty(arguments))
            lnk.Arguments = arguments;
        lnk.Save();
    }

    static void SafeDelete(string path)
    {
        // Errors are swallowed so one missing or locked shortcut does not stop the rest of the
        // uninstall.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static void SafeDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
