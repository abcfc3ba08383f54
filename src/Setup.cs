/*
 * Installs the running launcher executable into a checked folder and can remove it again.
 * ResolveTarget turns the user's choice into a folder path, CheckTarget vets it, and Install
 * copies the executable, creates the shortcuts, then writes the marker listing only the shortcuts
 * that succeeded, plus two per-user registry keys. FindInstalledFolder and Uninstall depend on
 * that marker and on the registry Path value. Uninstall reads the shortcut lines back from the
 * marker and drops registry keys only when they point at the same folder. It leaves its own locked
 * executable to a delayed cmd process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// Setup: copies the launcher into the Libra folder, creates the Start Menu (and optional desktop)
// shortcut, registers the uninstaller and can remove the whole folder again.
static class Setup {
    /// <summary>
    /// The marker's presence is the sole test IsInstallFolder uses, and Uninstall refuses to delete
    /// files in a folder without it.
    /// </summary>
    public const string MARKER   = "libra_install.ini";
    public const string EXE_NAME = "LibraPatcher.exe";
    /// <summary>
    /// 3 * 1024^3 bytes; CheckTarget compares the drive's free space against this.
    /// </summary>
    const long NEEDED_BYTES = 3221225472L; // 3 GB

    const string REG_APP       = @"Software\RenmeTec\Libra";
    const string REG_UNINSTALL = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Libra";

    /// <summary>
    /// Uninstall will not delete any of these folders, a folder that contains one of them, or a
    /// drive root.
    /// </summary>
    static readonly Environment.SpecialFolder[] SYSTEM_FOLDERS = {
        Environment.SpecialFolder.Windows,
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.DesktopDirectory,
        Environment.SpecialFolder.Personal,
        Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.ApplicationData };

    // ---- detection ------------------------------------------------------------------------------

    public static bool IsInstallFolder(string dir) {
        return File.Exists(Path.Combine(dir, MARKER));
    }

    public static string DefaultFolder() {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Libra");
    }

    // The registry tells where Libra was put; the folder only counts when it still holds
    // both the marker and the launcher.
    public static string FindInstalledFolder() {
        // ReadValue yields null when the key is missing or Path is not a string, which falls
        // through to null here.
        string path = ReadValue(REG_APP, "Path");
        if (!string.IsNullOrEmpty(path) && IsInstallFolder(path)
            && File.Exists(Path.Combine(path, EXE_NAME))) return path;
        return null;
    }

    // ---- target folder --------------------------------------------------------------------------

    // A bare drive letter such as D: means its root. Unless the chosen folder is already called
    // Libra, a Libra subfolder is used inside it.
    public static string ResolveTarget(string chosen) {
        // A trailing colon gets a backslash so GetFullPath treats D: as the root D:\ rather than
        // the current directory on D.
        string target = chosen.Trim();
        if (target.EndsWith(":")) target += "\\";
        target = Path.GetFullPath(target);
        // Example: "D:" becomes "D:\", whose file name is empty, so the result is "D:\Libra".
        // " C:\Games\libra\ " already ends in libra (case ignored), so the result is
        // "C:\Games\libra".
        if (!string.Equals(Path.GetFileName(target.TrimEnd('\\')), "Libra", StringComparison.OrdinalIgnoreCase))
            target = Path.Combine(target, "Libra");
        // Trailing backslashes are removed so the path compares equal in SamePath and IsUnder.
        return target.TrimEnd('\\');
    }

    // null when the folder may be used, otherwise a message for the user.
    public static string CheckTarget(string target) {
        // A leading double backslash marks a network (UNC) path.
        if (target.StartsWith(@"\\")) return "Alege un folder de pe acest calculator, nu din retea.";
        if (IsUnder(target, Environment.SpecialFolder.ProgramFiles)
            || IsUnder(target, Environment.SpecialFolder.ProgramFilesX86)
            || IsUnder(target, Environment.SpecialFolder.Windows))
            return "Program Files si Windows cer drepturi de administrator. Alege alt folder.";
        // A folder counts as occupied only when it exists, has entries, carries no marker and has
        // no libra.exe in it. A previous install can therefore be reinstalled over.
        if (Directory.Exists(target)
            && Directory.GetFileSystemEntries(target).Length > 0
            && !IsInstallFolder(target)
            && !File.Exists(Path.Combine(target, Updater.GAME_EXE)))
            return "Folderul " + target + " are deja alte fisiere. Alege alt folder.";
        // Any failure reading the drive, such as a missing drive, is swallowed and the space check
        // is skipped.
        try {
            string root = Path.GetPathRoot(target);
            DriveInfo drive = new DriveInfo(root);
            if (drive.AvailableFreeSpace < NEEDED_BYTES)
                return "Nu e destul loc pe " + root + " (trebuie cam 3 GB liberi).";
        } catch { }
        return null;
    }

    // ---- install / update -----------------------------------------------------------------------

    public static void Install(string target, bool desktopShortcut) {
        Directory.CreateDirectory(target);
        string self = Path.GetFullPath(typeof(Setup).Assembly.Location);
        string exe  = Path.Combine(target, EXE_NAME);
        // When the launcher already runs from the target, as on an update, copying onto itself is
        // skipped. Otherwise any existing copy is overwritten.
        if (!string.Equals(self, exe, StringComparison.OrdinalIgnoreCase)) File.Copy(self, exe, true);

        // Start Menu link always, desktop link only when asked for.
        List<string> links = new List<string>();
        links.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Libra.lnk"));
        if (desktopShortcut) links.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Libra.lnk"));
        StringBuilder ini = new StringBuilder();
        ini.Append("; Scris de LibraPatcher la instalare. Nu-l sterge: fara el launcherul nu stie ca jocul e instalat aici\r\n");
        ini.Append("; si nu il poate dezinstala.\r\n");
        ini.Append("[Libra]\r\n");
        // The install time is written in local time and is only informational.
        ini.Append("Installed=").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append("\r\n");
        foreach (string lnk in links) {
            // Only links that were really created are recorded, so Uninstall later deletes nothing
            // it did not make.
            if (TryCreateShortcut(lnk, exe, target)) ini.Append("Shortcut=").Append(lnk).Append("\r\n");
        }
        // The marker is written after the shortcuts because it must list their paths.
        File.WriteAllText(Path.Combine(target, MARKER), ini.ToString());

        // The Path value is what FindInstalledFolder and RemoveRegistry read back.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_APP)) {
            k.SetValue("Path", target);
        }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_UNINSTALL)) {
            k.SetValue("DisplayName", "Libra");
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("Publisher", "RenmeTec");
            k.SetValue("InstallLocation", target);
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // Windows runs this command to uninstall, which starts the copied launcher with the
            // /uninstall switch.
            k.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
            // These flags make Windows offer only removal, not modify or repair, for this entry.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    // EstimatedSize in the uninstall entry = size of all files in the install folder.
    public static void UpdateEstimatedSize(string dir) {
        // Nothing is written unless the folder is an install and is the location the uninstall
        // entry points to.
        if (!IsInstallFolder(dir) || !SamePath(ReadValue(REG_UNINSTALL, "InstallLocation"), dir)) return;
        long total = 0;
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_UNINSTALL, true)) {
            // Bytes are divided by 1024 because EstimatedSize is read in KB. For example,
            // 3221225472 bytes are stored as 3145728.
            k.SetValue("EstimatedSize", (int)(total / 1024), RegistryValueKind.DWord); // KB
        }
    }

    // ---- uninstall ------------------------------------------------------------------------------

    // Removes only a folder that carries the marker; the running launcher is deleted last,
    // after this process has closed.
    public static void Uninstall(string dir) {
        // The path is normalized so it can be compared with SamePath and the marker path built
        // from it.
        dir = Path.GetFullPath(dir).TrimEnd('\\');
        if (!IsInstallFolder(dir) || IsSystemFolder(dir)) {
            // Registry entries are dropped only if they point at this folder, but no files are
            // touched.
            RemoveRegistry(dir);
            MessageBox.Show("In " + dir + " lipseste " + MARKER + ", asa ca nu sterg niciun fisier.",
                "Dezinstalare Libra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show("Sigur stergi Libra?\n\nSe sterge tot folderul " + dir
            + ", inclusiv capturile de ecran si setarile jocului.", "Dezinstalare Libra", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // While the game runs its files are locked and the folder cannot be removed.
        while (Updater.IsGameRunning()) {
            // The loop repeats until the game is closed or the user picks Cancel, which aborts
            // without changes.
            if (MessageBox.Show("Jocul e deschis. Inchide-l si incearca din nou.",
                "Dezinstalare Libra", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                return;
        }

        // Links recorded in the marker, checked for the expected extension before delete.
        string[] lines = File.ReadAllLines(Path.Combine(dir, MARKER));
        // The marker is read before anything is deleted, since it is removed with the other files
        // below.
        foreach (string line in lines) {
            // "Shortcut=" is nine characters, so Substring(9) is the recorded link path. Other
            // lines give an empty string, which fails the .lnk test.
            string lnk = line.StartsWith("Shortcut=") ? line.Substring(9).Trim() : "";
            if (lnk.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) {
                try { File.Delete(lnk); } catch { }
            }
        }
        // The registry is cleared before the files so a failed delete still leaves no uninstall
        // entry pointing here.
        RemoveRegistry(dir);

        // The running executable stays locked until exit, so it is excluded from the loop below.
        string self = Path.GetFullPath(Application.ExecutablePath);
        foreach (string sub in Directory.GetDirectories(dir)) {
            // Subfolders that cannot be deleted are skipped; the final rmdir retries them.
            try { Directory.Delete(sub, true); } catch { }
        }
        foreach (string f in Directory.GetFiles(dir)) {
            if (string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) continue; // locked now
            // Attributes are reset first because File.Delete fails on read-only files.
            try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
        }
        // The cmd trick: ping pauses ~2 s while LibraPatcher.exe closes, then rmdir removes the folder.
        // cd away first - rmdir on the current directory would fail silently and leave the folder.
        MessageBox.Show("Libra a fost dezinstalat.", "Dezinstalare Libra",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The cmd child inherits this working directory, so it does not sit inside the folder it
        // removes.
        Environment.CurrentDirectory = Path.GetTempPath();
        // ping sends three echoes about one second apart, a delay of roughly two seconds that lets
        // this process exit before rmdir runs.
        ProcessStartInfo cleanup = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"%LIBRA_DIR%\"")
            { CreateNoWindow = true, UseShellExecute = false };
        // The folder is passed through an environment variable, so the path is never spliced into
        // the command line as text.
        cleanup.EnvironmentVariables["LIBRA_DIR"] = dir;
        Process.Start(cleanup);
    }

    static void RemoveRegistry(string dir) {
        // Each key is deleted only when it points at this folder, so an entry for another location
        // survives. A missing key or value never matches.
        if (SamePath(ReadValue(REG_UNINSTALL, "InstallLocation"), dir))
            Registry.CurrentUser.DeleteSubKeyTree(REG_UNINSTALL, false);
        if (SamePath(ReadValue(REG_APP, "Path"), dir))
            Registry.CurrentUser.DeleteSubKeyTree(REG_APP, false);
    }

    static string ReadValue(string key, string name) {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) {
            // Null covers both a missing key and a value that is not a string.
            return k == null ? null : k.GetValue(name) as string;
        }
    }

    static bool IsSystemFolder(string dir) {
        string d = Path.GetFullPath(dir).TrimEnd('\\');
        // After trimming, a drive root such as "C:\" becomes "C:", which has length 2.
        if (d.Length <= 3) return true; // root or drive root
        foreach (Environment.SpecialFolder sf in SYSTEM_FOLDERS) {
            string p = Environment.GetFolderPath(sf).TrimEnd('\\');
            // It matches when dir is a system folder or one of its ancestors. Deleting an ancestor
            // would also delete the system folder.
            if (p.Length > 0 && (SamePath(p, d) || p.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    static bool IsUnder(string dir, Environment.SpecialFolder sf) {
        string p = Environment.GetFolderPath(sf).TrimEnd('\\');
        // Adding the backslash keeps "C:\Program Files2" from counting as under "C:\Program
        // Files". A folder the system cannot resolve gives an empty path and never matches.
        return p.Length > 0 && (SamePath(p, dir) || dir.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase));
    }

    static bool SamePath(string a, string b) {
        // Empty or null input never matches, so unset registry values cause no deletion.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
    }

    // ---- shortcuts via WScript.Shell (late bound, no COM reference) -----------------------------

    static bool TryCreateShortcut(string lnk, string target, string workDir) {
        try {
            // The shell object is bound at run time through its ProgID, and its members are
            // reached through dynamic.
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            dynamic w = Activator.CreateInstance(shell);
            dynamic sc = w.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = workDir;
            sc.IconLocation = target + ",0";
            sc.Description = "Libra";
            // Save writes the .lnk file; any exception along the way makes the method return false
            // so Install continues without that link.
            sc.Save();
            return true;
        } catch { return false; }
    }
}
