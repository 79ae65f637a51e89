// Stand-in for Unity's web requests (UnityEngine.Networking), sent through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends a request on a thread-pool task through HttpClient, then sets the status code, body,
    /// result and error on the request when the task completes.
    /// </summary>
    public class UploadHandler : IDisposable
    {
        internal byte[] data;
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] data;
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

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

        private readonly string url;
        private readonly string method;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Task.Run(Send) };

        private async Task Send()
        {
            try
            {
                using HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });
                // When timeout is 0, HttpClient keeps its own 100-second default, while a timeout
                // of 0 in Unity means no timeout.
                if (timeout > 0) client.Timeout = TimeSpan.FromSeconds(timeout);
                using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    // Content-Type is the only stored header that is sent, and only with a body,
                    // while Unity sends every header that was set.
                    if (headers.TryGetValue("Content-Type", out string type)) request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
                using HttpResponseMessage response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.GetBaseException().Message;
            }
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
