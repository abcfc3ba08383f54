/*
 * Stand-in for the Libra patch server, written from Updater's calls alone. Serves a folder on
 * 127.0.0.1:   mono PatchServer.exe FOLDER [PORT (30080)] [LAUNCHER_EXE]
 *   GET /manifest           md5<TAB>size<TAB>relative/path for each file, computed when asked
 *   GET /f/<escaped path>   the file; "Range: bytes=N-" gets 206 with the rest
 *   GET /self.md5, /self    MD5 and bytes of LAUNCHER_EXE; 404 when none is given
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Main starts a listener on the loopback port and then sleeps forever, while a background thread
/// takes one request at a time, hands it to Serve and closes the response even when Serve throws.
/// Serve routes by exact raw URL, and a path under /f/ must resolve inside the served folder, or
/// the request gets 404.
/// </summary>
public static class PatchServer {
    static void Main(string[] args) {
        int port = args.Length > 1 ? int.Parse(args[1]) : 30080;
        Start(args[0], port, args.Length > 2 ? Path.GetFullPath(args[2]) : null);
        Console.WriteLine("Serverul de patch asculta pe http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(string folder, int port, string launcher) {
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(delegate () {
            while (true) {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; } // stopped
                try { Serve(c, root, launcher); } catch { } finally { c.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
    }

    static void Serve(HttpListenerContext c, string root, string launcher) {
        string url = c.Request.RawUrl;
        if (url == "/manifest") {
            StringBuilder sb = new StringBuilder();
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                sb.Append(Md5(f)).Append('\t').Append(new FileInfo(f).Length).Append('\t')
                  .Append(f.Substring(root.Length + 1).Replace('\\', '/')).Append('\n');
            Send(c, Encoding.UTF8.GetBytes(sb.ToString()));
        } else if (url == "/self.md5" && launcher != null) {
            Send(c, Encoding.ASCII.GetBytes(Md5(launcher)));
        } else if (url == "/self" && launcher != null) {
            SendFile(c, launcher);
        } else if (url.StartsWith("/f/")) {
            string path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url.Substring(3))));
            if (path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path)) SendFile(c, path);
            else c.Response.StatusCode = 404;
        } else c.Response.StatusCode = 404;
    }

    static void Send(HttpListenerContext c, byte[] data) {
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length);
    }

    static void SendFile(HttpListenerContext c, string path) {
        using (FileStream f = File.OpenRead(path)) {
            string range = c.Request.Headers["Range"];
            long from;
            if (range != null && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-'), out from)
                && from < f.Length) {
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (f.Length - 1) + "/" + f.Length);
                f.Position = from;
            }
            c.Response.ContentLength64 = f.Length - f.Position;
            f.CopyTo(c.Response.OutputStream);
        }
    }

    static string Md5(string path) {
        using (MD5 md5 = MD5.Create())
        using (FileStream f = File.OpenRead(path))
            return BitConverter.ToString(md5.ComputeHash(f)).Replace("-", "");
    }
}
