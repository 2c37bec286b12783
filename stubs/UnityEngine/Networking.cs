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
        private Task<(long code, byte[] body)> task;
        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;

        private readonly string url;
        private readonly string method;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        internal static int InFlight => Active.Count;

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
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
                message.Content = new ByteArrayContent(uploadHandler.data);
                string type = requestHeaders.TryGetValue("Content-Type", out string set) ? set : "application/octet-stream";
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

        /// <summary>The status code and body; code 0 when no answer came (refused, unreachable, timed out).</summary>
        private static (long, byte[]) Send(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using HttpResponseMessage response = Client.Send(message, token);
                var buffer = new System.IO.MemoryStream();
                response.Content.ReadAsStream(token).CopyTo(buffer);
                return ((long)response.StatusCode, buffer.ToArray());
            }
            catch (Exception e) when (e is OperationCanceledException || e is HttpRequestException || e is InvalidOperationException
                || e is System.IO.IOException)
            {
                return (0, null);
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

        private void Finish((long code, byte[] body) answer)
        {
            responseCode = answer.code;
            if (answer.code == 0)
            {
                result = Result.ConnectionError;
            }
            else if (answer.code >= 400)
            {
                result = Result.ProtocolError;
                downloadHandler?.Receive(answer.body, false);
            }
            else if (downloadHandler != null && !downloadHandler.Receive(answer.body, true))
            {
                result = Result.DataProcessingError;
            }
            else
            {
                result = Result.Success;
            }
            operation.isDone = true;
        }

        public void Dispose()
        {
            cancel?.Cancel();
            Active.Remove(this);
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        /// <summary>
        /// Dispose does nothing here, while Unity's releases the handler's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        /// <summary>
        /// Always decodes as UTF-8, whereas Unity takes the charset from the response's
        /// Content-Type header and falls back to UTF-8 only when none is given.
        /// </summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        /// <summary>Takes the body; false when it could not be processed (e.g. an image that does not decode).</summary>
        internal bool Receive(byte[] body, bool success)
        {
            data = body;
            return !success || Process(body);
        }

        protected virtual bool Process(byte[] body) => true;

        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D texture;

        /// <summary>
        /// Gives null when the request's download handler is not a DownloadHandlerTexture, where
        /// Unity throws instead.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;

        protected override bool Process(byte[] body)
        {
            var loaded = new Texture2D(2, 2);
            if (!loaded.LoadImage(body))
            {
                return false;
            }
            texture = loaded;
            return true;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture() };
    }
}
