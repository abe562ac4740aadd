// Stand-in for UnityEngine.Networking (UnityWebRequest: real HTTP through HttpClient, file:// read from disk,
// UNITY_URL_MAP "from=to;..." rewrites URL prefixes) and for AssetBundle (no bundle format is read: requests fail cleanly).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        /// <summary>Always completes with <c>asset == null</c>.</summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name)
        {
            var r = new AssetBundleRequest();
            r.SetDone();
            return r;
        }

        /// <summary>
        /// This is an empty body, whereas Unity frees the bundle and, when the argument is true,
        /// the assets loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset => null;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] m_data;
        public byte[] data => m_data;
        public string text => m_data == null ? null : Encoding.UTF8.GetString(m_data);
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        /// <summary>An empty bundle (never reached in practice: bundle requests fail).</summary>
        public static AssetBundle GetContent(UnityWebRequest www) => new AssetBundle();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri) { m_assetBundle = true, downloadHandler = new DownloadHandlerAssetBundle() };
    }

    /// <summary>A GET request run on a worker; yield the operation from SendWebRequest in a coroutine.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        /// <summary>
        /// Requests time out after 30 seconds here, while UnityWebRequest's timeout defaults to 0,
        /// which means no timeout.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        internal bool m_assetBundle;
        UnityWebRequestAsyncOperation m_operation;

        public UnityWebRequest(string url) { this.url = url; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandler() };

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => m_headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call returns the same operation, while Unity throws because the request was
            // already sent.
            if (m_operation != null) return m_operation;
            m_operation = new UnityWebRequestAsyncOperation { webRequest = this };
            var target = MapUrl(url);
            Task.Run(async () =>
            {
                try { await Run(target); }
                catch (Exception e) { Fail(Result.ConnectionError, e.InnerException?.Message ?? e.Message); }
                m_operation.SetDone();
            });
            return m_operation;
        }

        async Task Run(string target)
        {
            if (m_assetBundle) { Fail(Result.ConnectionError, "AssetBundles are not supported by this engine"); return; }
            var uri = new Uri(target);
            if (uri.IsFile)
            {
                if (!File.Exists(uri.LocalPath)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                Succeed(200, File.ReadAllBytes(uri.LocalPath));
                return;
            }
            using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                foreach (var h in m_headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using (var resp = await client.SendAsync(req))
                {
                    var body = await resp.Content.ReadAsByteArrayAsync();
                    if (resp.IsSuccessStatusCode) Succeed((long)resp.StatusCode, body);
                    else
                    {
                        if (downloadHandler != null) downloadHandler.m_data = body;
                        responseCode = (long)resp.StatusCode;
                        Fail(Result.ProtocolError, "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase);
                    }
                }
            }
        }

        void Succeed(long code, byte[] body)
        {
            responseCode = code;
            if (downloadHandler != null) downloadHandler.m_data = body;
            result = Result.Success;
        }

        void Fail(Result r, string message)
        {
            error = message;
            result = r;
        }

        /// <summary>Applies UNITY_URL_MAP ("from=to;...": the first matching prefix is replaced).</summary>
        internal static string MapUrl(string url)
        {
            var map = Environment.GetEnvironmentVariable("UNITY_URL_MAP");
            if (string.IsNullOrEmpty(map) || url == null) return url;
            foreach (var entry in map.Split(';'))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                var from = entry.Substring(0, eq).Trim();
                if (url.StartsWith(from, StringComparison.OrdinalIgnoreCase)) return entry.Substring(eq + 1).Trim() + url.Substring(from.Length);
            }
            return url;
        }

        public void Dispose() { }
    }
}
