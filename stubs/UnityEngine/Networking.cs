// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest doing real HTTP with one shared HttpClient, asynchronously.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw { public byte[] data { get; } public UploadHandlerRaw(byte[] data) { this.data = data; } }
    public sealed class DownloadHandlerBuffer
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }
    public sealed class UnityWebRequestAsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError, ProtocolError }
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task task;
        public string url, method;
        public int timeout;
        public UploadHandlerRaw uploadHandler;
        public DownloadHandlerBuffer downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => task != null && task.IsCompleted;
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Calling this twice starts a second request here, whereas Unity throws
            // InvalidOperationException on a request that has already been sent.
            if (timeout > 0) cancel.CancelAfter(timeout * 1000);
            task = Send();
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        async Task Send()
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                foreach (var h in headers) if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var response = await client.SendAsync(message, cancel.Token);
                var body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                if (downloadHandler != null) downloadHandler.data = body;
                if ((int)response.StatusCode >= 400) { error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase; result = Result.ProtocolError; }
                else result = Result.Success;
            }
            catch (Exception e) { error = cancel.IsCancellationRequested ? "Request timeout" : e.InnerException?.Message ?? e.Message; result = Result.ConnectionError; }
        }
        public void Dispose() => cancel.Cancel();
    }
}
