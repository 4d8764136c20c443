// Stand-in for UnityEngine.Networking, written from Updater.cs's calls: requests go through .NET's HttpClient
// on a worker thread; the operation a coroutine yields is done when the whole body has arrived.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    // Keeps the body in memory.
    public class DownloadHandler
    {
        readonly MemoryStream received = new MemoryStream();

        /// <summary>
        /// Always decodes the body as UTF-8, whereas Unity takes the charset from the response's
        /// Content-Type header when it has one.
        /// </summary>
        public string text => Encoding.UTF8.GetString(received.ToArray());

        internal virtual Stream Open() => received;
        internal virtual void Abort() { }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path) => this.path = path;

        public bool removeFileOnAbort { get; set; }

        internal override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return File.Create(path);
        }

        internal override void Abort()
        {
            if (removeFileOnAbort) File.Delete(path);
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandler() };

        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public float downloadProgress { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Each call starts a fresh send on a worker thread; Unity instead throws if the same
        /// request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Task.Run(Send) };

        async Task Send()
        {
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using (var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url), HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                using (var body = await response.Content.ReadAsStreamAsync())
                using (var sink = downloadHandler?.Open() ?? Stream.Null)
                {
                    long total = response.Content.Headers.ContentLength ?? -1, got = 0;
                    var buffer = new byte[81920];
                    for (int n; (n = await body.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0;)
                    {
                        sink.Write(buffer, 0, n);
                        got += n;
                        if (total > 0) downloadProgress = (float)got / total;
                    }
                    downloadProgress = 1;
                    if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
            }
            catch (OperationCanceledException)
            {
                error = "Request timeout";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = e.GetBaseException().Message;
                result = Result.ConnectionError;
            }
            if (result != Result.Success)
                try { downloadHandler?.Abort(); } catch (IOException) { }
        }

        /// <summary>
        /// Only cancels the token, so an unfinished send ends as a ConnectionError with the timeout
        /// message; the download handler is not disposed, though Unity's Dispose disposes it by
        /// default.
        /// </summary>
        public void Dispose() => cancel.Cancel();
    }
}
