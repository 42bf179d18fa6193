// Stand-in for the game engine's web requests, written from what src/ calls. Requests are sent for real
// with HttpClient on a background task; WEB_REQUEST_REDIRECT (e.g. http://127.0.0.1:5055) replaces the
// scheme, host and port of every request, keeping its path and query.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly object Gate = new object();
        private static int inFlight;

        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its state cannot be changed.");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            lock (Gate) inFlight++;
            // The request runs on a worker thread, so result, responseCode, error and the download
            // bytes are written there, and the operation is marked done there as soon as the
            // response arrives. Unity applies these on the main thread between frames, so a value
            // read twice within one frame may change here.
            Task.Run(() => Send(cancel.Token));
            return operation;
        }

        private async Task Send(CancellationToken token)
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(method), Redirect(url));
                if (uploadHandler?.data != null) message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var header in headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (message.Content != null) message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (HttpResponseMessage response = await Client.SendAsync(message, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (downloadHandler != null) downloadHandler.bytes = body;
                    responseCode = (long)response.StatusCode;
                    if (response.IsSuccessStatusCode) result = Result.Success;
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                responseCode = 0;
                result = Result.ConnectionError;
                error = disposed ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                responseCode = 0;
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (" + (e.InnerException ?? e).Message + ")";
            }
            finally
            {
                // Runs on the worker thread whether the request succeeded, failed or was
                // cancelled, so every sent request ends with isDone true, and the pulse lets a
                // waiting PaceFrame end its frame early.
                operation.Complete();
                lock (Gate) { inFlight--; Monitor.PulseAll(Gate); }
            }
        }

        /// <summary>Applies WEB_REQUEST_REDIRECT: its scheme, host and port replace the request's.</summary>
        private static string Redirect(string address)
        {
            string target = Environment.GetEnvironmentVariable("WEB_REQUEST_REDIRECT");
            if (string.IsNullOrEmpty(target)) return address;
            var to = new Uri(target);
            var builder = new UriBuilder(new Uri(address)) { Scheme = to.Scheme, Host = to.Host, Port = to.Port };
            return builder.Uri.AbsoluteUri;
        }

        private volatile bool disposed;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (operation != null && !operation.isDone) cancel?.Cancel();
        }

        /// <summary>While requests are in flight, a frame lasts until one completes or 1/30 s of real
        /// time passes, so the simulated clock does not run ahead of the network.</summary>
        internal static void PaceFrame()
        {
            lock (Gate)
            {
                if (inFlight > 0) Monitor.Wait(Gate, (int)(Time.FrameSeconds * 1000));
            }
        }
    }
}
