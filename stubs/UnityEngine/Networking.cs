// Stands in for the Unity engine: bundle downloads. file:// URLs are read from disk and http(s) URLs
// with HttpClient; the data is read as an AssetBundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc)
        {
            // The crc is ignored here, unlike Unity, which fails the request when a non-zero crc
            // does not match the bundle.
            return new UnityWebRequest(uri, hash);
        }
    }

    public static class DownloadHandlerAssetBundle
    {
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            return www.assetBundle;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError
        }

        static readonly HttpClient client = new HttpClient();

        readonly string url;
        readonly Hash128 hash;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile float progress;

        internal AssetBundle assetBundle;

        internal UnityWebRequest(string url, Hash128 hash)
        {
            this.url = url;
            this.hash = hash;
        }

        /// <summary>
        /// Seconds before the request gives up; 0 waits as long as it takes.
        /// </summary>
        public int timeout { get; set; }

        public float downloadProgress => progress;

        public Result result { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0)
            {
                abort.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            Task.Run(Download);
            return operation;
        }

        async Task Download()
        {
            try
            {
                Stream stream;
                long length;
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    // Extra slashes before an absolute path still name it.
                    stream = File.OpenRead("/" + url.Substring("file://".Length).TrimStart('/'));
                    length = stream.Length;
                }
                else
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, abort.Token);
                    response.EnsureSuccessStatusCode();
                    length = response.Content.Headers.ContentLength ?? 0;
                    stream = await response.Content.ReadAsStreamAsync(abort.Token);
                }
                using (stream)
                {
                    MemoryStream data = new MemoryStream();
                    byte[] buffer = new byte[8192];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, abort.Token)) > 0)
                    {
                        data.Write(buffer, 0, read);
                        progress = length > 0 ? (float)data.Length / length : 0f;
                    }
                    assetBundle = new AssetBundle(data.ToArray());
                }
                // A cached version is still downloaded here; Unity loads it from the cache
                // instead.
                if (hash != new Hash128())
                {
                    Caching.Record(url, hash);
                }
                progress = 1f;
                result = Result.Success;
            }
            catch (Exception)
            {
                // Every failure, HTTP error statuses included, ends as ConnectionError here; Unity
                // reports HTTP errors as ProtocolError.
                result = Result.ConnectionError;
            }
            operation.SetDone();
        }

        /// <summary>
        /// Stops a download still under way.
        /// </summary>
        public void Dispose()
        {
            abort.Cancel();
        }
    }
}
