using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Pull-updaterul: descarca de pe server manifestul, compara fiecare
/// fisier dupa MD5 cu ce e pe disc, si ia doar ce difera. Descarcarile
/// merg in .part (se reiau) si apoi se pun la loc.
/// </summary>
class Updater
{
    // LIBRA_SERVER, cand e setata, inlocuieste adresa serverului de patch
    public static readonly string SERVER = Environment.GetEnvironmentVariable("LIBRA_SERVER") ?? "http://patch.example:30080";
    public const string GAME_EXE = "libra.exe";
    const string CACHE_FILE = "LibraPatcher_cache.txt";
    const int RETRIES = 3;

    // fisierele pe care le foloseste INSUSI launcherul – nu se ating la update
    // (daca le updatam in timp ce ruleaza, ar strica tot)
    static readonly string[] OWN_FILES = { "librapatcher.exe", "librapatcher.old.exe",
                          "librapatcher.new.exe", "librapatcher_cache.txt", "libra_install.ini" };
    public enum Result { UpToDate, Updated, SelfUpdated, GameRunning }

    // progres (0..1) + text + detaliu: dimensiunea si viteza, cand e cazul
    public delegate void ProgressHandler(string text, double progress, string detail);
    public ProgressHandler Progress;

    readonly string m_dir;
    long m_sessionBytes;
    readonly Stopwatch m_clock = new Stopwatch();
    public Updater(string dir) { m_dir = dir; }

    void Report(string text, double progress, string detail)
    {
        if (Progress != null) Progress(text, progress, detail);
    }

    public Result Run(bool allowSelfUpdate)
    {
        Report("Ma conectez la serverul Libra...", 0, "");
        if (allowSelfUpdate && SelfUpdate()) return Result.SelfUpdated;

        var manifest = DownloadManifest();
        var cache = LoadCache();

        // 1) ce difera cu adevarat – ca sa stim cate megabiti trebuie
        //    descarcati si cu ce fel de viteza mergem
        var need = new List<Entry>();
        long bytesToDownload = 0;
        for (int i = 0; i < manifest.Count; i++)
        {
            var e = manifest[i];
            if (i % 25 == 0)
                Report("Verific fisierele... (" + (i + 1) + "/" + manifest.Count + ")",
                       (double)i / manifest.Count, "");
            if (!IsUpToDate(e, cache))
            {
                need.Add(e);
                bytesToDownload += e.Size;
            }
        }
        SaveCache(cache);

        if (need.Count == 0) return Result.UpToDate;
        if (IsGameRunning()) return Result.GameRunning;

        // 2) descarca
        long doneBeforeCurrent = 0;
        m_clock.Start();
        for (int i = 0; i < need.Count; i++)
        {
            var e = need[i];
            string label = "Descarc " + e.Rel + " (" + (i + 1) + "/" + need.Count + ")";

            for (int attempt = 1; ; attempt++)
            {
                try { DownloadFile(e, label, doneBeforeCurrent, bytesToDownload); break; }
                catch (Exception ex) when (attempt < RETRIES
                    && (ex is WebException || ex is IOException))
                {
                    Report("Conexiunea s-a intrerupt, reincerc (" + attempt + "/" + (RETRIES - 1) + ")...",
                           bytesToDownload > 0 ? (double)doneBeforeCurrent / bytesToDownload : 0, "");
                    Thread.Sleep(2000 * attempt);
                }
            }

            doneBeforeCurrent += e.Size;

            var fi = new FileInfo(Path.Combine(m_dir, e.Rel));
            cache[e.Rel] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), e.Md5 };
            SaveCache(cache);
        }
        return Result.Updated;
    }

    // ---------------- reactualizarea launcherului ----------------

    /// <summary>
    /// Daca pe server e un launcher mai nou, il descarca si reporneste.
    /// Returneaza true daca s-a facut schimbul (atunci programul se inchide).
    /// </summary>
    bool SelfUpdate()
    {
        string serverMd5;
        try { serverMd5 = GetText("/self.md5", 8000).Trim().ToLowerInvariant(); }
        catch (WebException ex)
        {
            // serverele care nu stiu de pachetele noi dau 404 – nu e eroare reala,
            // doar inca nu exista nimic de actualizat
            var resp = ex.Response as HttpWebResponse;
            if (resp != null && resp.StatusCode == HttpStatusCode.NotFound) return false;
            throw;
        }

        if (serverMd5.Length != 32) return false;

        string me = Application.ExecutablePath;
        if (Md5Of(me) == serverMd5) return false; // e deja ultima versiune

        Report("Descarc launcherul nou...", 0, "");
        string dir = Path.GetDirectoryName(me);
        string newFile = Path.Combine(dir, "LibraPatcher.new.exe");
        string oldFile = Path.Combine(dir, "LibraPatcher.old.exe");

        var req = MakeRequest(SERVER + "/self", 15000);
        using (var resp = req.GetResponse())
        using (var net = resp.GetResponseStream())
        using (var f = new FileStream(newFile, FileMode.Create, FileAccess.Write))
            net.CopyTo(f);

        if (Md5Of(newFile) != serverMd5)
        {
            File.Delete(newFile);
            throw new IOException("launcherul nou s-a descarcat gresit. Incearca din nou.");
        }

        // Windows permite sa redenumesti un exe in timp ce ruleaza,
        // dar nu sa-l suprascrii
        if (File.Exists(oldFile)) File.Delete(oldFile);
        File.Move(me, oldFile);
        try { File.Move(newFile, me); }
        catch { File.Move(oldFile, me); throw; }

        return true;
    }

    /// <summary>
    /// Sterge resturile de la update-urile anterioare.
    /// Cheama-o la pornire.
    /// </summary>
    public static void CleanupOldLauncher(string dir)
    {
        string oldFile = Path.Combine(dir, "LibraPatcher.old.exe");
        for (int i = 0; i < 10 && File.Exists(oldFile); i++)
        {
            try { File.Delete(oldFile); }
            catch { Thread.Sleep(300); } // pana cade procesul mai vechi
        }
    }

    // ---------------- comunicarea cu serverul ----------------

    static HttpWebRequest MakeRequest(string url, int timeout)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeout;
        req.ReadWriteTimeout = 60000;
        req.Proxy = null; // fara proxy-ul sistemului
        return req;
    }

    public static string GetText(string path, int timeout)
    {
        var req = MakeRequest(SERVER + path, timeout);
        using (var resp = req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }

    class Entry { public string Md5; public long Size; public string Rel; }

    List<Entry> DownloadManifest()
    {
        string txt = GetText("/manifest", 8000);
        var list = new List<Entry>();
        foreach (string line in txt.Split('\n'))
        {
            string[] p = line.Split('\t');
            if (p.Length != 3) continue;
            var e = new Entry { Md5 = p[0], Size = long.Parse(p[1]), Rel = p[2].Trim() };
            // caile care ar iesi din folderul jocului se ignora
            if (e.Rel.Length == 0 || e.Rel.Contains("..") || e.Rel.Contains(":")
                || Path.IsPathRooted(e.Rel)) continue;
            // fisierele launcherului sunt ale noastre, nu se ating la update
            if (Array.IndexOf(OWN_FILES, e.Rel.ToLowerInvariant()) >= 0) continue;
            list.Add(e);
        }
        if (list.Count == 0) throw new Exception("lista de fisiere primita e goala.");
        return list;
    }

    // ---------------- compararea cu ce e pe disc ----------------

    bool IsUpToDate(Entry e, Dictionary<string, string[]> cache)
    {
        string path = Path.Combine(m_dir, e.Rel);
        if (!File.Exists(path)) return false;

        var fi = new FileInfo(path);
        if (fi.Length != e.Size) return false;           // MD5 e in plus
        string stamp = fi.LastWriteTimeUtc.Ticks.ToString();

        string md5;
        string[] c;
        if (cache.TryGetValue(e.Rel, out c) && c[0] == fi.Length.ToString() && c[1] == stamp)
            md5 = c[2];
        else
        {
            md5 = Md5Of(path);
            cache[e.Rel] = new[] { fi.Length.ToString(), stamp, md5 };
        }
        return string.Equals(md5, e.Md5, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------- descarcarea ----------------

    void DownloadFile(Entry e, string label, long doneBefore, long total)
    {
        string path = Path.Combine(m_dir, e.Rel);
        string dir = Path.GetDirectoryName(path);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        string part = path + ".part";

        long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (resume > e.Size) { File.Delete(part); resume = 0; }

        if (!File.Exists(part) || resume < e.Size)
        {
            string url = SERVER + "/f/" +
                         Uri.EscapeDataString(e.Rel.Replace('\\', '/'));

            var req = MakeRequest(url, 15000);
            if (resume > 0) req.AddRange(resume); // continua de unde ramasese

            long got = 0;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var net = resp.GetResponseStream())
            {
                bool append = resume > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                if (!append) resume = 0;
                using (var f = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                                              FileAccess.Write))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    long lastTick = -1;
                    while ((n = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        f.Write(buf, 0, n);
                        got += n;
                        m_sessionBytes += n;

                        long t = m_clock.ElapsedMilliseconds;
                        if (t - lastTick >= 100) // fara sa inundam interfata
                        {
                            lastTick = t;
                            long doneNow = doneBefore + resume + got;
                            Report(label, total > 0 ? (double)doneNow / total : 1,
                                   Detail(doneNow, total, m_sessionBytes, t));
                        }
                    }
                }
            }
        }

        // un patch jumatate descarcat nu intra niciodata - calculam suma sa fim siguri
        if (!string.Equals(Md5Of(part), e.Md5, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new IOException("fisierul " + e.Rel + " s-a descarcat gresit. Incearca din nou.");
        }

        // fisierul vechi (si daca e doar-citire) se sterge inainte de mutare
        if (File.Exists(path))
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        File.Move(part, path);
    }

    // "12.3 / 438.0 MB     3.2 MB/s     ~2 min ramase"
    static string Detail(long done, long total, long sessionBytes, long ms)
    {
        string s = Mb(done) + " / " + Mb(total);
        if (ms < 1500 || sessionBytes <= 0) return s; // intai media nu spune nimic

        double bps = sessionBytes * 1000.0 / ms;
        s += "     " + (bps / (1024 * 1024)).ToString("0.0") + " MB/s";

        double left = (total - done) / bps;
        if (left >= 90) s += "     ~" + Math.Ceiling(left / 60) + " min ramase";
        else if (left >= 1) s += "     ~" + Math.Ceiling(left) + " s ramase";
        return s;
    }

    public static bool IsGameRunning()
    {
        string name = Path.GetFileNameWithoutExtension(GAME_EXE);
        return Process.GetProcessesByName(name).Length > 0;
    }

    // ---------------- cache de MD5 ----------------

    Dictionary<string, string[]> LoadCache()
    {
        var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        string path = Path.Combine(m_dir, CACHE_FILE);
        if (!File.Exists(path)) return d;
        foreach (string line in File.ReadAllLines(path))
        {
            var p = line.Split('\t');
            if (p.Length == 4) d[p[0]] = new[] { p[1], p[2], p[3] };
        }
        return d;
    }

    void SaveCache(Dictionary<string, string[]> d)
    {
        var sb = new StringBuilder();
        foreach (var kv in d)
            sb.Append(kv.Key).Append('\t').Append(kv.Value[0]).Append('\t')
              .Append(kv.Value[1]).Append('\t').Append(kv.Value[2]).Append("\r\n");
        try { File.WriteAllText(Path.Combine(m_dir, CACHE_FILE), sb.ToString()); }
        catch { /* cache-ul e doar o optimizare, nu e nevoie sa pice */ }
    }

    public static string Md5Of(string path)
    {
        using (var md5 = MD5.Create())
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite | FileShare.Delete))
        {
            var hash = md5.ComputeHash(f);
            var sb = new StringBuilder(32);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    public static string Mb(long bytes) { return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB"; }
}
