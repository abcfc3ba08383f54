/*
 * Runs Updater end to end over HTTP against PatchServer, which serves one shared temporary folder
 * on a loopback port chosen once per test run. The static constructor picks the port, sets
 * LIBRA_SERVER and starts the server. Each test instance empties the server folder and gets its
 * own local folder. Tests fill the server with ServerFile, call Run(false) and compare results,
 * local files and caches. StartGame also gives SetupTests a running process under the game's file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// Updater against the patch server stand-in on a loopback port; LIBRA_SERVER points at it before
// Updater is first used.
public class UpdaterTests {
    /// <summary>
    /// Shared by all tests and emptied per test by the instance constructor.
    /// </summary>
    static readonly string Server = SetupTests.NewFolder();
    /// <summary>
    /// PatchServer serves this path at /self. The file exists only while the self-update test has
    /// written it.
    /// </summary>
    static readonly string Launcher = Path.Combine(SetupTests.NewFolder(), "LibraPatcher.exe");
    static readonly string Url;

    static UpdaterTests() {
        // Port 0 lets the system pick a free port, which is released again so the server can bind
        // it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Url = "http://127.0.0.1:" + port;
        // Set in the process environment, so the launcher that the self-update test starts
        // inherits it too.
        Environment.SetEnvironmentVariable("LIBRA_SERVER", Url);
        PatchServer.Start(Server, port, Launcher);
    }

    readonly string m_dir = SetupTests.NewFolder();

    public UpdaterTests() {
        // Only files are deleted. Leftover empty subfolders do not matter because the manifest
        // lists files alone.
        foreach (string f in Directory.GetFiles(Server, "*", SearchOption.AllDirectories)) File.Delete(f);
    }

    static byte[] ServerFile(string rel, int size) {
        byte[] data = new byte[size];
        // Seeding with the size makes the content depend only on the size. Going from 70000 to
        // 70001 bytes changes both the length and the bytes.
        new Random(size).NextBytes(data);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Server, rel)));
        File.WriteAllBytes(Path.Combine(Server, rel), data);
        return data;
    }

    string Local(string rel) { return Path.Combine(m_dir, rel); }

    public static Process StartGame() {
        // Placed in a folder of its own under Updater.GAME_EXE, outside any test's local folder.
        string exe = Path.Combine(SetupTests.NewFolder(), Updater.GAME_EXE);
        File.Copy("/bin/sleep", exe); // a native program: under Mono a managed one shows as mono-sgen
        // "sleep 60" keeps it alive for a minute; callers kill it.
        return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
    }

    [Fact]
    public void Run_FetchesWhatDiffersAndNeverTheLaunchersOwnFiles() {
        byte[] game = ServerFile("libra.exe", 70000);
        ServerFile("data/harta 1.pak", 5000);
        // The cache and marker names are served too. The marker must not be fetched, and the local
        // cache must be Updater's own, not the served 10 bytes.
        ServerFile("LibraPatcher_cache.txt", 10);
        ServerFile(Setup.MARKER, 10);
        Assert.Equal(Updater.Result.Updated, new Updater(m_dir).Run(false));
        Assert.Equal(game, File.ReadAllBytes(Local("libra.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Server, "data/harta 1.pak")), File.ReadAllBytes(Local("data/harta 1.pak")));
        Assert.False(File.Exists(Local(Setup.MARKER)));
        Assert.NotEqual(10, new FileInfo(Local("LibraPatcher_cache.txt")).Length);
        // A second run with nothing changed reports UpToDate.
        Assert.Equal(Updater.Result.UpToDate, new Updater(m_dir).Run(false));

        game = ServerFile("libra.exe", 70001);
        Assert.Equal(Updater.Result.Updated, new Updater(m_dir).Run(false));
        Assert.Equal(game, File.ReadAllBytes(Local("libra.exe")));
    }

    [Fact]
    public void Run_TrustsTheMd5CacheOnlyWhileItHolds() {
        byte[] data = ServerFile("date.pak", 4000);
        new Updater(m_dir).Run(false);
        DateTime stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc); // kept exactly by the file system
        // A new timestamp on unchanged content still gives UpToDate.
        File.SetLastWriteTimeUtc(Local("date.pak"), stamp);
        Assert.Equal(Updater.Result.UpToDate, new Updater(m_dir).Run(false));
        // Same size and same timestamp but different bytes. The cached MD5 is still used, so the
        // run reports UpToDate despite the change.
        File.WriteAllBytes(Local("date.pak"), new byte[4000]);
        File.SetLastWriteTimeUtc(Local("date.pak"), stamp);
        Assert.Equal(Updater.Result.UpToDate, new Updater(m_dir).Run(false));

        // Without the cache every file is hashed again, the zeros no longer match, and the file is
        // fetched.
        File.Delete(Local("LibraPatcher_cache.txt"));
        Assert.Equal(Updater.Result.Updated, new Updater(m_dir).Run(false));
        Assert.Equal(data, File.ReadAllBytes(Local("date.pak")));
    }

    [Fact]
    public void Run_ResumesAPartFileAndReplacesABrokenOne() {
        // 1 MiB = 1048576 bytes. The part file below holds the first 524288 of them.
        byte[] data = ServerFile("date.pak", 1 << 20);
        byte[] half = new byte[data.Length / 2];
        Array.Copy(data, half, half.Length);
        // A ".part" file next to the target is taken as its partial download.
        File.WriteAllBytes(Local("date.pak.part"), half);
        Updater updater = new Updater(m_dir);
        Assert.Equal(Updater.Result.Updated, updater.Run(false));
        Assert.Equal(data, File.ReadAllBytes(Local("date.pak")));
        // Reads the private byte counter by reflection, so renaming that field breaks this test.
        FieldInfo fetched = typeof(Updater).GetField("m_sessionBytes", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.Equal((long)(data.Length - half.Length), fetched.GetValue(updater)); // only the rest came

        // The server file changes (one byte longer, different seed) and the part file holds zeros.
        // Resuming would give wrong bytes, so Run must discard the part file and fetch the whole
        // file.
        data = ServerFile("date.pak", (1 << 20) + 1);
        File.WriteAllBytes(Local("date.pak.part"), new byte[half.Length]);
        Assert.Equal(Updater.Result.Updated, new Updater(m_dir).Run(false));
        Assert.Equal(data, File.ReadAllBytes(Local("date.pak")));
        Assert.False(File.Exists(Local("date.pak.part")));
    }

    [Fact]
    public void Run_StopsWhileTheGameIsOpenOnlyWhenFilesAreNeeded() {
        ServerFile("date.pak", 100);
        using (Process game = StartGame()) {
            // Files are needed while the game runs, so the run stops and writes nothing.
            Assert.Equal(Updater.Result.GameRunning, new Updater(m_dir).Run(false));
            Assert.False(File.Exists(Local("date.pak")));
            game.Kill();
            game.WaitForExit();
        }
        // Once the game has exited, the same state updates normally.
        Assert.Equal(Updater.Result.Updated, new Updater(m_dir).Run(false));
    }

    [Fact]
    public void Run_FailsOnAnEmptyManifest() {
        ServerFile(Setup.MARKER, 10); // the launcher's own files are left out of the list
        // xUnit's Throws<T> requires the exact type Exception, not a subclass.
        Exception ex = Assert.Throws<Exception>(() => new Updater(m_dir).Run(false));
        Assert.Contains("goala", ex.Message);
    }

    // Self-update runs in the launcher's own process: Run(true) would replace the test host.
    [Fact]
    public void Launcher_UpdatesItselfAndRemovesTheOldCopyAtNextStart() {
        // The assembly that holds Setup, which this test treats as the launcher.
        string exe = typeof(Setup).Assembly.Location;
        Setup.Install(m_dir, false);
        byte[] newer = File.ReadAllBytes(exe);
        // One extra zero byte gives the served launcher a different MD5.
        Array.Resize(ref newer, newer.Length + 1);
        File.WriteAllBytes(Launcher, newer);
        byte[] data = ServerFile("date.pak", 100);
        try {
            // Started under mono from the install folder. The test waits up to 300 × 100 ms = 30 s
            // for date.pak, then expects the newer launcher in place and no old copy left.
            Process.Start(new ProcessStartInfo("mono", "\"" + Local(Setup.EXE_NAME) + "\"") { UseShellExecute = false });
            for (int i = 0; i < 300 && !File.Exists(Local("date.pak")); i++) Thread.Sleep(100);
            Assert.Equal(newer, File.ReadAllBytes(Local(Setup.EXE_NAME)));
            Assert.False(File.Exists(Local("LibraPatcher.old.exe")));
            Assert.Equal(data, File.ReadAllBytes(Local("date.pak")));
        } finally {
            // Deleted so the shared launcher path does not keep the newer copy for other tests.
            File.Delete(Launcher);
            // Kills every process whose command line names the local folder, including the
            // launcher window, which would otherwise stay open. Reading /proc ties this cleanup to
            // Linux.
            foreach (string p in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(p + "/cmdline").Contains(m_dir)) Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill(); } catch { }
        }
    }
}
