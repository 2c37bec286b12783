// Stand-in for Unity: UnityWebRequest doing real HTTP through HttpClient. The answer is handed over in the player
// loop (at the start of a frame), which also keeps frames paced in real time while a request is out.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly List<UnityWebRequest> Active = new List<UnityWebRequest>();

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders;
        private Task<(long code, byte[] body, Dictionary<string, string> headers, string failure)> task;
        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;

        public UnityWebRequest() : this(null, kHttpVerbGET) { }
        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(string url, string method) : this(url, method, null, null) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        internal static int InFlight => Active.Count;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone { get; private set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) =>
            responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;

        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its instance cannot be reused.");
            }
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            HttpRequestMessage message = BuildMessage();
            CancellationToken token = cancel.Token;
            // A thread of its own: the answer must not wait for a busy thread pool.
            task = Task.Factory.StartNew(() => Send(message, token), TaskCreationOptions.LongRunning);
            Active.Add(this);
            return operation;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var header in requestHeaders)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private static (long, byte[], Dictionary<string, string>, string) Send(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using HttpResponseMessage response = Client.Send(message, token);
                var buffer = new System.IO.MemoryStream();
                response.Content.ReadAsStream(token).CopyTo(buffer);
                byte[] body = buffer.ToArray();
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers)
                {
                    headers[h.Key] = string.Join(", ", h.Value);
                }
                foreach (var h in response.Content.Headers)
                {
                    headers[h.Key] = string.Join(", ", h.Value);
                }
                string failure = (int)response.StatusCode >= 400
                    ? "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase
                    : null;
                return ((long)response.StatusCode, body, headers, failure);
            }
            catch (OperationCanceledException)
            {
                return (0, null, null, "Request timeout");
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is System.IO.IOException)
            {
                return (0, null, null, "Cannot connect to destination host");
            }
        }

        /// <summary>Hands finished answers to their requests; called by the player loop once a frame.</summary>
        internal static void PollAll()
        {
            foreach (UnityWebRequest request in Active.ToArray())
            {
                if (request.task.IsCompleted)
                {
                    Active.Remove(request);
                    request.Finish(request.task.Result);
                }
            }
        }

        private void Finish((long code, byte[] body, Dictionary<string, string> headers, string failure) answer)
        {
            responseCode = answer.code;
            responseHeaders = answer.headers;
            error = answer.failure;
            if (answer.code == 0)
            {
                result = Result.ConnectionError;
            }
            else if (answer.failure != null)
            {
                result = Result.ProtocolError;
                downloadHandler?.Receive(answer.body, false);
            }
            else if (downloadHandler != null && !downloadHandler.Receive(answer.body, true))
            {
                result = Result.DataProcessingError;
                error = downloadHandler.error;
            }
            else
            {
                result = Result.Success;
            }
            isDone = true;
            operation.Complete();
        }

        public void Abort()
        {
            cancel?.Cancel();
        }

        public void Dispose()
        {
            cancel?.Cancel();
            Active.Remove(this);
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public bool isDone { get; private set; }
        public string error { get; protected set; }

        /// <summary>Takes the body; false when it could not be processed (e.g. an image that does not decode).</summary>
        internal bool Receive(byte[] body, bool success)
        {
            data = body ?? Array.Empty<byte>();
            isDone = true;
            return !success || Process(data);
        }

        protected virtual bool Process(byte[] body) => true;

        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;

        protected override bool Process(byte[] body)
        {
            var loaded = new Texture2D(2, 2);
            if (!loaded.LoadImage(body))
            {
                error = "Failed to decode the downloaded image";
                return false;
            }
            texture = loaded;
            return true;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
    }
}
