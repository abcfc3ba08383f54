/*
 * Tests Setup's install, folder lookup, size reporting and uninstall against real temporary
 * folders and the current user's registry. Each test installs into a fresh folder from NewFolder,
 * then checks the files, the marker and the uninstall key. Uninstall tests queue their message-box
 * answers with Answer before the blocking call. Parallel runs are turned off for the whole
 * assembly because every test shares one registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Run with HOME set to a temporary folder (Mono keeps Registry.CurrentUser under HOME), under
// Xvfb for Uninstall's message boxes, and with stubs/ on PATH for its cmd.exe.
public class SetupTests {
    /// <summary>
    /// Install writes this key and Uninstall removes it. The tests read EstimatedSize from it and
    /// check that it is gone afterwards.
    /// </summary>
    const string REG_UNINSTALL = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Libra";

    public static string NewFolder() {
        // A new GUID per call keeps folders apart between tests and between runs. Nothing here
        // deletes them afterwards.
        string dir = Path.Combine(Path.GetTempPath(), "libra-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void ResolveTarget_AddsLibraUnlessTheFolderIsCalledSo() {
        string dir = NewFolder();
        Assert.Equal(Path.Combine(dir, "Libra"), Setup.ResolveTarget(dir));
        Assert.Equal(Path.Combine(dir, "LIBRA"), Setup.ResolveTarget("  " + Path.Combine(dir, "LIBRA") + " "));
    }

    [Fact]
    public void CheckTarget_RefusesNetworkAndOccupiedFolders() {
        Assert.Contains("retea", Setup.CheckTarget(@"\\server\jocuri\Libra"));
        // The order matters: an empty folder passes, one foreign file makes it occupied, and
        // adding the marker makes the same folder acceptable again.
        string dir = NewFolder();
        Assert.Null(Setup.CheckTarget(dir));
        File.WriteAllText(Path.Combine(dir, "poze.txt"), "x");
        Assert.Contains("alte fisiere", Setup.CheckTarget(dir));
        File.WriteAllText(Path.Combine(dir, Setup.MARKER), "");
        Assert.Null(Setup.CheckTarget(dir)); // a previous install is reinstalled over
    }

    [Fact]
    public void Install_IsFoundAndSizedThroughTheRegistry() {
        string dir = Path.Combine(NewFolder(), "Libra");
        Setup.Install(dir, true);
        Assert.True(File.Exists(Path.Combine(dir, Setup.EXE_NAME)));
        string marker = File.ReadAllText(Path.Combine(dir, Setup.MARKER));
        Assert.Contains("[Libra]", marker);
        Assert.DoesNotContain("Shortcut=", marker); // no WScript.Shell under Mono: no link recorded
        Assert.Equal(dir, Setup.FindInstalledFolder());

        // Adds 300 KiB of zeros. The expected EstimatedSize is the sum of the top-level file sizes
        // divided by 1024 and truncated: 307200 bytes plus the launcher and marker, over 1024.
        File.WriteAllBytes(Path.Combine(dir, "date.pak"), new byte[300 * 1024]);
        Setup.UpdateEstimatedSize(dir);
        long bytes = 0;
        foreach (string f in Directory.GetFiles(dir)) bytes += new FileInfo(f).Length;
        // Comparing with an int requires the stored value to come back boxed as an int.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_UNINSTALL))
            Assert.Equal((int)(bytes / 1024), k.GetValue("EstimatedSize"));

        File.Delete(Path.Combine(dir, Setup.EXE_NAME));
        Assert.Null(Setup.FindInstalledFolder()); // an install without its launcher does not count
    }

    // Answers the message boxes that the code under test shows, in order.
    static void Answer(params DialogResult[] answers) {
        Queue<DialogResult> queue = new Queue<DialogResult>(answers);
        // A Windows Forms timer, so its ticks run on the UI thread inside the loop that the open
        // message box keeps running.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate {
            // Every 200 ms, the first open form with no result yet gets the next answer, which
            // closes it. This relies on each message box appearing in OpenForms. Once the last
            // answer is used the timer stops, so any further box would stay open.
            foreach (Form f in Application.OpenForms)
                if (f.DialogResult == DialogResult.None) {
                    f.DialogResult = queue.Dequeue();
                    if (queue.Count == 0) timer.Stop();
                    break;
                }
        };
        timer.Start();
    }

    [Fact]
    public void Uninstall_RemovesShortcutsRegistryAndFolder() {
        string dir = Path.Combine(NewFolder(), "Libra");
        Setup.Install(dir, false);
        string lnk = Path.Combine(NewFolder(), "Libra.lnk");
        File.WriteAllText(lnk, "");
        // Install(false) recorded no shortcut, so one is added by hand in the marker's Shortcut=
        // form; Uninstall must delete the file that line names.
        File.AppendAllText(Path.Combine(dir, Setup.MARKER), "Shortcut=" + lnk + "\r\n");
        // This subfolder is not made by Install; it checks that Uninstall empties the whole
        // folder.
        Directory.CreateDirectory(Path.Combine(dir, "capturi"));
        // A sibling key under the same parent as the uninstall key.
        Registry.CurrentUser.CreateSubKey(@"Software\RenmeTec\AltJoc").Close();

        // Two boxes are expected, answered Yes and then OK in the order they appear.
        Answer(DialogResult.Yes, DialogResult.OK);
        Setup.Uninstall(dir);
        Assert.False(File.Exists(lnk));
        Assert.Null(Setup.FindInstalledFolder());
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\RenmeTec\AltJoc")); // the vendor's other keys stay
        Assert.Null(Registry.CurrentUser.OpenSubKey(REG_UNINSTALL));
        // The contents are gone by the time Uninstall returns. The empty folder goes later, and
        // the loop below waits up to 50 × 100 ms = 5 s for it.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(100); // cmd.exe's rmdir
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void Uninstall_WithoutMarkerOnlyDropsRegistryKeysPointingThere() {
        string dir = Path.Combine(NewFolder(), "Libra");
        Setup.Install(dir, false);
        // Uninstalling an unrelated empty folder shows one box and leaves the registered install
        // found.
        Answer(DialogResult.OK);
        Setup.Uninstall(NewFolder());
        Assert.Equal(dir, Setup.FindInstalledFolder());

        // Without its marker the folder is not treated as an install: only the registry entry is
        // dropped, and the launcher file stays.
        File.Delete(Path.Combine(dir, Setup.MARKER));
        Answer(DialogResult.OK);
        Setup.Uninstall(dir);
        Assert.Null(Registry.CurrentUser.OpenSubKey(REG_UNINSTALL));
        Assert.True(File.Exists(Path.Combine(dir, Setup.EXE_NAME)));
    }

    [Fact]
    public void Uninstall_WhileTheGameRunsCanBeCancelled() {
        string dir = Path.Combine(NewFolder(), "Libra");
        Setup.Install(dir, false);
        using (Process game = UpdaterTests.StartGame()) {
            // With the game running a second box appears, and answering Cancel there leaves the
            // install registered.
            Answer(DialogResult.Yes, DialogResult.Cancel);
            Setup.Uninstall(dir);
            game.Kill();
            game.WaitForExit();
        }
        Assert.Equal(dir, Setup.FindInstalledFolder());
    }
}
