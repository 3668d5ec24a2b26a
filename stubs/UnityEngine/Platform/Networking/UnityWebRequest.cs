// Stand-in for Unity (UnityEngine.Networking): UnityWebRequest doing real HTTP with System.Net.Http on a background task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly object gate = new object();
        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        UploadHandler upload;
        DownloadHandler download;
        CancellationTokenSource cancel;

        int state;                 // 0 not sent, 1 in flight, 2 done (written last, read without the lock)
        Result outcome = Result.InProgress;
        string errorText;
        long status;
        long received, expected = -1;
        bool disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = string.IsNullOrEmpty(method) ? "GET" : method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        void CheckNotSent()
        {
            if (state != 0) throw new InvalidOperationException("UnityWebRequest has already been sent and its state cannot be changed");
        }

        public UploadHandler uploadHandler { get => upload; set { CheckNotSent(); upload = value; } }
        public DownloadHandler downloadHandler { get => download; set { CheckNotSent(); download = value; } }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null value");
            CheckNotSent();
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        // Seconds; 0 means no timeout.
        public int timeout { get; set; }

        public bool isDone => Volatile.Read(ref state) == 2;
        public Result result { get { lock (gate) return outcome; } }
        public string error { get { lock (gate) return errorText; } }
        public long responseCode { get { lock (gate) return status; } }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        public float downloadProgress
        {
            get
            {
                if (Volatile.Read(ref state) == 0) return -1f;
                if (isDone) return 1f;
                long total = Interlocked.Read(ref expected);
                return total > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / total) : 0f;
            }
        }

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            CheckNotSent();
            state = 1;
            cancel = new CancellationTokenSource();
            var op = new UnityWebRequestAsyncOperation(this);
            Uri uri = ParseUrl(url);
            int seconds = timeout;
            if (uri == null) Finish(Result.ConnectionError, "Malformed URL");
            else
            {
                if (seconds > 0) cancel.CancelAfter(TimeSpan.FromSeconds(seconds));
                Task.Run(() => RunAsync(uri, seconds > 0));
            }
            return op;
        }

        static Uri ParseUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (!url.Contains("://")) url = "http://" + url;
            return Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https") ? u : null;
        }

        async Task RunAsync(Uri uri, bool timed)
        {
            var token = cancel.Token;
            bool gotHeaders = false;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), uri);
                if (upload != null)
                {
                    message.Content = new ByteArrayContent(upload.data ?? Array.Empty<byte>());
                    if (!string.IsNullOrEmpty(upload.contentType))
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", upload.contentType);
                }
                bool agent = false;
                foreach (var h in headers)
                {
                    if (string.Equals(h.Key, "User-Agent", StringComparison.OrdinalIgnoreCase)) agent = true;
                    if (message.Content != null && IsContentHeader(h.Key))
                    {
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                if (!agent) message.Headers.TryAddWithoutValidation("User-Agent", "UnityPlayer (UnityWebRequest/1.0)");

                lock (gate)
                {
                    if (state == 2) return;
                    try { download?.BeginInternal(); }
                    catch (Exception e) { FinishLocked(Result.DataProcessingError, "Failed to open the download file: " + e.Message); return; }
                }

                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                gotHeaders = true;
                lock (gate) status = (long)response.StatusCode;
                Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);

                using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                var buffer = new byte[64 * 1024];
                int n;
                while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    lock (gate)
                    {
                        if (state == 2) return;
                        try { download?.ReceiveInternal(buffer, n); }
                        catch (Exception e) { FinishLocked(Result.DataProcessingError, "Failed to write the received data: " + e.Message); return; }
                        Interlocked.Add(ref received, n);
                    }
                }

                int code = (int)response.StatusCode;
                // Unity words the error with the standard reason phrase for the code, whatever the server sent.
                if (code >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + code + " " + StandardReason(code));
                else Finish(Result.Success, null);
            }
            catch (OperationCanceledException)
            {
                // Abort has already finished the request itself, so a cancellation seen here is the timeout.
                Finish(Result.ConnectionError, timed ? "Request timeout" : "Request aborted");
            }
            catch (HttpRequestException e) { Finish(Result.ConnectionError, Describe(e, gotHeaders)); }
            catch (IOException) { Finish(Result.ConnectionError, gotHeaders ? "Failed to receive data" : "Cannot connect to destination host"); }
            catch (Exception e) { Finish(Result.ConnectionError, e.Message); }
            finally
            {
                lock (gate) { var c = cancel; cancel = null; c?.Dispose(); }
            }
        }

        static string StandardReason(int code)
        {
            using var standard = new HttpResponseMessage((HttpStatusCode)code);
            return standard.ReasonPhrase;
        }

        static bool IsContentHeader(string name) =>
            name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Expires", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Last-Modified", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Allow", StringComparison.OrdinalIgnoreCase);

        static string Describe(HttpRequestException e, bool gotHeaders)
        {
            switch (e.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError: return "Cannot resolve destination host";
                case HttpRequestError.SecureConnectionError: return "Unable to complete SSL connection";
                case HttpRequestError.ResponseEnded: return gotHeaders ? "Failed to receive data" : "Received no data in response";
                case HttpRequestError.InvalidResponse: return "Received no data in response";
            }
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.NoData || s.SocketErrorCode == SocketError.TryAgain))
                    return "Cannot resolve destination host";
                if (inner is AuthenticationException) return "Unable to complete SSL connection";
            }
            return gotHeaders ? "Failed to receive data" : "Cannot connect to destination host";
        }

        // First outcome wins; returns false when the request had already finished.
        bool Finish(Result r, string err)
        {
            lock (gate) return FinishLocked(r, err);
        }

        bool FinishLocked(Result r, string err)
        {
            if (state == 2) return false;
            outcome = r;
            errorText = err;
            try
            {
                if (r == Result.Success || r == Result.ProtocolError) download?.CompleteInternal();
                else download?.AbortInternal();
            }
            catch (Exception) { }
            Volatile.Write(ref state, 2);
            return true;
        }

        public void Abort()
        {
            if (Volatile.Read(ref state) != 1) return;
            Finish(Result.ConnectionError, "Request aborted");
            CancellationTokenSource c;
            lock (gate) c = cancel;
            try { c?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) download?.Dispose();
            if (disposeUploadHandlerOnDispose) upload?.Dispose();
        }
    }

    /// <summary>
    /// Unity exposes the request through a public webRequest property on this class; this stub
    /// keeps it in an internal field only.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }

        public override bool isDone => request.isDone;
    }
}
