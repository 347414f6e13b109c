// エンジン（Unity）の代役: UnityWebRequest を HttpClient で実際に送る
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        // One client for every request; each request's own timeout is applied by cancellation.
        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> _requestHeaders = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;
        private volatile bool _done;
        private bool _disposed;

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 means no limit.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        public bool isDone => _done;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            _requestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>Starts the request on the thread pool; the operation is done once the result is set.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            _operation = new UnityWebRequestAsyncOperation(this);
            Task.Run(Run);
            return _operation;
        }

        private async Task Run()
        {
            try
            {
                if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                using (HttpRequestMessage msg = BuildMessage())
                using (HttpResponseMessage resp = await _client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, _cts.Token))
                {
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(_cts.Token);
                    responseCode = (long)resp.StatusCode;
                    if (downloadHandler != null) downloadHandler.Receive(body);
                    if (responseCode >= 400)
                    {
                        error = string.Format("HTTP/{0}.{1} {2} {3}", resp.Version.Major, resp.Version.Minor, responseCode, resp.ReasonPhrase).TrimEnd();
                        result = Result.ProtocolError;
                    }
                    else
                    {
                        result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail(_cts.IsCancellationRequested && timeout > 0 && !_disposed ? "Request timeout" : "Request aborted");
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
            finally
            {
                if (downloadHandler != null) downloadHandler.MarkDone();
                _done = true;
            }
        }

        private void Fail(string message)
        {
            responseCode = 0;
            error = message;
            result = Result.ConnectionError;
        }

        private HttpRequestMessage BuildMessage()
        {
            // A bad URL throws here, inside the task, so it ends as a ConnectionError.
            var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), new Uri(url, UriKind.Absolute));
            string contentType = null;
            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                contentType = uploadHandler.contentType;
            }
            foreach (var h in _requestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = h.Value;
                }
                else if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                {
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            if (msg.Content != null)
            {
                msg.Content.Headers.Remove("Content-Type");
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/octet-stream");
            }
            return msg;
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (!_done) _cts.Cancel();
        }
    }

    /// <summary>What SendWebRequest hands back: awaited by polling isDone or yielded in a coroutine.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        public UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public override bool isDone => webRequest.isDone;
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        private byte[] _data;
        private volatile bool _done;

        public bool isDone => _done;
        public virtual byte[] data => _data;

        /// <summary>The body as UTF-8 (a leading BOM dropped); empty when nothing was received.</summary>
        public virtual string text
        {
            get
            {
                byte[] d = _data;
                if (d == null || d.Length == 0) return "";
                int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(d, skip, d.Length - skip);
            }
        }

        internal virtual void Receive(byte[] body)
        {
            _data = body;
        }

        internal void MarkDone()
        {
            _done = true;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D _texture;
        private bool _decoded;

        /// <summary>A texture of the image's size (pixels are not kept); null when the bytes are not PNG or JPEG.</summary>
        public Texture2D texture
        {
            get
            {
                if (!_decoded && isDone)
                {
                    _decoded = true;
                    if (TryReadSize(data, out int w, out int h)) _texture = new Texture2D(w, h);
                }
                return _texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            var handler = www?.downloadHandler as DownloadHandlerTexture;
            if (handler == null) throw new InvalidOperationException("The request's download handler is not a DownloadHandlerTexture");
            return handler.texture;
        }

        private static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null) return false;
            // PNG: signature, then the IHDR chunk with big-endian width and height.
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G'
                && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                width = BigEndian(d, 16, 4);
                height = BigEndian(d, 20, 4);
                return width > 0 && height > 0;
            }
            // JPEG: walk the marker segments to a start-of-frame.
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 3 < d.Length)
                {
                    if (d[i] != 0xFF) return false;
                    byte marker = d[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    if (marker == 0xD9 || marker == 0xDA) return false;
                    int len = BigEndian(d, i + 2, 2);
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof && i + 8 < d.Length)
                    {
                        height = BigEndian(d, i + 5, 2);
                        width = BigEndian(d, i + 7, 2);
                        return width > 0 && height > 0;
                    }
                    if (len < 2) return false;
                    i += 2 + len;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int k = 0; k < count; k++) v = (v << 8) | d[at + k];
            return v;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            // nonReadable is ignored here; in Unity it controls whether the downloaded texture
            // keeps a CPU-readable copy of its pixels.
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture() };
        }
    }
}
