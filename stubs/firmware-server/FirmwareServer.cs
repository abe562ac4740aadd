// Stand-in for the firmware download server that MOXIFWUpdateManager asks for the latest firmware.
// Serves, on loopback only, from a folder laid out as <root>/<model>/<batch>/<version>.bin
// (e.g. <root>/IC18121/BMX/1.0.3.bin; "latest" = the highest version, numbers in the names compared as numbers):
//   GET /firmware/<model>/<batch>/latest           -> 200 text/plain, the latest version's name (e.g. "1.0.3")
//   GET /firmware/<model>/<batch>/latest/download  -> 200 application/octet-stream, that version's file bytes
// The same paths under /api/... are accepted too; anything else is 404 (405 for other methods).
// The code asks https://firmware-dfu.example/api/firmware/...; point it here with the Unity stand-in's setting
// UNITY_URL_MAP=https://firmware-dfu.example/api=http://127.0.0.1:<port>  (or ...example=http://127.0.0.1:<port>).
// Command line: dotnet run --project stubs/firmware-server -- <folder> [port]   (port 0 or none = a free one)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FirmwareStandIn
{
    public static class FirmwareServer
    {
        static readonly Dictionary<string, TcpListener> s_Servers = new Dictionary<string, TcpListener>();
        static readonly Dictionary<string, int> s_Requests = new Dictionary<string, int>();

        /// <summary>Starts serving root on 127.0.0.1:port (0 = a free port); returns the base URL, e.g. "http://127.0.0.1:5123".</summary>
        public static string Start(string root, int port)
        {
            string fullRoot = Path.GetFullPath(root);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            lock (s_Servers) s_Servers[url] = listener;
            lock (s_Requests) foreach (string key in new List<string>(s_Requests.Keys)) if (key.StartsWith(url + "/", StringComparison.Ordinal)) s_Requests.Remove(key);
            Task.Run(() => AcceptLoop(listener, fullRoot, url));
            return url;
        }

        /// <summary>How many requests the server at baseUrl got for path (e.g. "/firmware/IC18121/BMX/latest", no query) since it started.</summary>
        public static int RequestCount(string baseUrl, string path)
        {
            lock (s_Requests) return s_Requests.TryGetValue(baseUrl.TrimEnd('/') + path, out int n) ? n : 0;
        }

        /// <summary>Stops the server at baseUrl, or every server when baseUrl is null.</summary>
        public static void Stop(string baseUrl = null)
        {
            lock (s_Servers)
            {
                foreach (string url in new List<string>(s_Servers.Keys))
                {
                    if (baseUrl != null && url != baseUrl.TrimEnd('/')) continue;
                    s_Servers[url].Stop();
                    s_Servers.Remove(url);
                }
            }
        }

        static async Task AcceptLoop(TcpListener listener, string root, string url)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // stopped
                _ = Task.Run(() => Serve(client, root, url));
            }
        }

        static void Serve(TcpClient client, string root, string url)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    string requestLine = ReadHead(stream);
                    if (requestLine == null) return;
                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 2) { Reply(stream, 400, "Bad Request", "text/plain", Encoding.UTF8.GetBytes("bad request")); return; }
                    string path = parts[1].Split('?')[0];
                    string key = url + path;
                    lock (s_Requests) s_Requests[key] = s_Requests.TryGetValue(key, out int n) ? n + 1 : 1;
                    if (parts[0] != "GET") { Reply(stream, 405, "Method Not Allowed", "text/plain", Encoding.UTF8.GetBytes("only GET")); return; }
                    Answer(stream, root, path);
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        // Reads the request head up to the blank line; returns its first line.
        static string ReadHead(NetworkStream stream)
        {
            List<byte> head = new List<byte>();
            while (head.Count < 16384)
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
            }
            string text = Encoding.ASCII.GetString(head.ToArray());
            int end = text.IndexOf("\r\n", StringComparison.Ordinal);
            return end < 0 ? text : text.Substring(0, end);
        }

        // target: the request target without its query.
        static void Answer(NetworkStream stream, string root, string target)
        {
            List<string> seg = new List<string>();
            foreach (string s in target.Split('/', StringSplitOptions.RemoveEmptyEntries)) seg.Add(Uri.UnescapeDataString(s));
            if (seg.Count > 0 && seg[0] == "api") seg.RemoveAt(0);
            bool download = seg.Count == 5 && seg[4] == "download";
            string file = null;
            if ((seg.Count == 4 || download) && seg[0] == "firmware" && seg[3] == "latest" && SafeName(seg[1]) && SafeName(seg[2]))
                file = LatestFile(Path.Combine(root, seg[1], seg[2]));
            if (file == null)
            {
                Reply(stream, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
                return;
            }
            if (download) Reply(stream, 200, "OK", "application/octet-stream", File.ReadAllBytes(file));
            else Reply(stream, 200, "OK", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(Path.GetFileNameWithoutExtension(file)));
        }

        static bool SafeName(string s)
        {
            return s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
        }

        // The <version>.bin file with the highest version in folder, or null.
        static string LatestFile(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            string best = null;
            foreach (string f in Directory.GetFiles(folder, "*.bin"))
            {
                if (best == null || CompareVersions(Path.GetFileNameWithoutExtension(f), Path.GetFileNameWithoutExtension(best)) > 0)
                    best = f;
            }
            return best;
        }

        // Compares runs of digits as numbers and other runs as text: "1.10.0" > "1.9.2".
        static int CompareVersions(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                int si = i, sj = j;
                bool digits = char.IsDigit(a[i]);
                if (digits != char.IsDigit(b[j])) return digits ? 1 : -1;
                while (i < a.Length && char.IsDigit(a[i]) == digits) i++;
                while (j < b.Length && char.IsDigit(b[j]) == digits) j++;
                string ra = a.Substring(si, i - si), rb = b.Substring(sj, j - sj);
                int c;
                if (digits)
                {
                    ra = ra.TrimStart('0'); rb = rb.TrimStart('0');
                    c = ra.Length != rb.Length ? ra.Length.CompareTo(rb.Length) : string.CompareOrdinal(ra, rb);
                }
                else c = string.CompareOrdinal(ra, rb);
                if (c != 0) return c;
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }

        static void Reply(NetworkStream stream, int code, string reason, string contentType, byte[] body)
        {
            string head = "HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            stream.Write(h, 0, h.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: firmware-server <folder> [port]   (folder: <model>/<batch>/<version>.bin)");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            string url = FirmwareServer.Start(args[0], port);
            Console.WriteLine(url);
            Console.WriteLine("set UNITY_URL_MAP=https://firmware-dfu.example/api=" + url + " ; Ctrl+C stops");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
