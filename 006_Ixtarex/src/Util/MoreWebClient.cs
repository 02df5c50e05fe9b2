/*
 * Runs blocking HTTP GET and form POST requests on HttpWebRequest's Begin/End callbacks, while the
 * calling thread waits on a ManualResetEvent that the callbacks set. A RequestHandler travels as
 * the callback state. It receives the response, each chunk of up to 1024 bytes and any exception,
 * and finally RequestEnded on the calling thread after a successful wait. Exceptions caught in
 * callbacks are stored on the handler and rethrown by GetRequest or PostRequest.
 * FileRequestHandler writes the chunks to a file, and POSTRequestHandler supplies the url-encoded
 * body.
 */
using System;
using Ixtarex.Logs;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Util
{
    /// <summary>
    /// http://www.geekpedia.com/code149_Uploading-and-Downloading-Files-using-HttpWebRequest-and-HttpWebResponse-in-CSharp.html
    ///  -> correction for async callback
    /// http://stackoverflow.com/questions/18941902/destroy-threadpool-in-asynchronous-delegate
    /// 
    /// I could not find a way to properly cancel a web request through WebClient or HttpClient (v4.5), so I'll use BeginGetResponse and its callback.
    /// Authentication works this way too, unlike HttpWebRequest.BeginGetResponse.
    /// In the callback part, if an exception was thrown, it will be rethrown when calling GetRequest or PostRequest.
    /// To conclude the request, a call to EndRequest (RequestEnded) is required, (you can hijack that function in your handler to do post-request processing), and the result is available in the requestHandler.Response result (well, GetRequest returns that too...)
    /// </summary>
    public class MoreWebClient
    {
        public class Parameters : Dictionary<string, string>
        {
            public Parameters() { }
            public Parameters(Dictionary<string, string> dict) { dict.ForEach(x => base.Add(x.Key, x.Value)); }
            /// <summary>
            /// Joined as key=value pairs with '&amp;', each key and value escaped on its own, so
            /// '&amp;' or '=' inside a value stays part of it. Example: {a:"1 2"} gives "a=1%202".
            /// </summary>
            public string EncodedString { get { return string.Join("&", this.Select(param => Uri.EscapeDataString(param.Key) + "=" + Uri.EscapeDataString(param.Value))); } }
        }

        public class RequestCancelledException : Exception
        {
            public RequestCancelledException() { }
            public RequestCancelledException(string message) : base(message) { }
            public RequestCancelledException(string message, Exception inner) : base(message, inner) { }
        }

        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Shared by every request on this instance: each call resets it and waits, and the
        /// callbacks set it, so one instance must run one request at a time.
        /// </summary>
        private ManualResetEvent allDone = new ManualResetEvent(false);


        public MoreWebClient()
        {
        }

        #region DOWNLOAD

        /// <summary>
        /// Ends the response, announces it with RequestStarted, then reads until a read returns 0
        /// or cancellation is requested; a chunk read after cancellation is not passed on. A
        /// failure is stored through handler.Exception, which also runs ExceptionReceived, and the
        /// event is set on success and on failure so the waiting caller wakes.
        /// </summary>
        private async void RespCallback(IAsyncResult asynchronousResult)
        {
            RequestHandler handler = (RequestHandler)asynchronousResult.AsyncState;
            Stream responseStream = null;

            try
            {
                HttpWebResponse response = ((HttpWebResponse)handler.Request.EndGetResponse(asynchronousResult));
                responseStream = response.GetResponseStream();
                handler.RequestStarted(response);

                // BEGIN DOWNLOAD
                byte[] buffer = new byte[BUFFER_SIZE];
                int bytesRead = 0;

                while ((bytesRead = await responseStream.ReadAsync(buffer, 0, BUFFER_SIZE, handler.CancellationToken.Token)) > 0 && !handler.CancellationToken.IsCancellationRequested)
                {
                    handler.DataReceived(bytesRead, buffer);
                }

                responseStream.Close();

                allDone.Set();
            }
            catch (Exception ex)
            {
                handler.Exception = ex;
                if (responseStream != null) responseStream.Close();

                allDone.Set();
            }
        }

        /// <summary>
        /// Init must run first so RemotePath and LocalPath are set; the body goes only to the file,
        /// since FileRequestHandler.DataReceived doesn't feed the text decoder.
        /// </summary>
        public void DownloadFile(FileRequestHandler downloadedFile)
        {
            this.GetRequest(downloadedFile.RemotePath, downloadedFile);
        }

        /// <summary>
        /// Any exception from GetRequest is swallowed, so a failed request yields null.
        /// </summary>
        public async Task<string> GetRequestAsync(string url, RequestHandler requestHandler = null)
        {
            string response = null;

            await Task.Run(() =>
            {
                try
                {
                    response = this.GetRequest(url, requestHandler);
                }
                catch (Exception) { }

            });

            return response;
        }

        /// <summary>
        /// Blocks until RespCallback sets allDone. RequestEnded runs only when no exception was
        /// stored, and the result is the UTF-8 text gathered by DataReceived.
        /// </summary>
        public string GetRequest(string url, RequestHandler requestHandler = null)
        {
            if (requestHandler == null) requestHandler = new RequestHandler();

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);

            requestHandler.Request = httpRequest;

            allDone.Reset();
            httpRequest.BeginGetResponse(new AsyncCallback(RespCallback), requestHandler);
            allDone.WaitOne();

            if (requestHandler.Exception != null)
                throw requestHandler.Exception;

            requestHandler.RequestEnded();

            return requestHandler.Response;
        }
        #endregion

        #region POST
        /// <summary>
        /// As with GetRequestAsync, a failure yields null.
        /// </summary>
        public async Task<string> PostRequestAsync(string url, POSTRequestHandler requestHandler = null)
        {
            string response = null;

            await Task.Run(() =>
            {
                try
                {
                    response = this.PostRequest(url, requestHandler);
                }
                catch (Exception) { }
            });

            return response;
        }

        /// <summary>
        /// RequestData builds a new array on each read, so the ContentLength set here and the body
        /// written in RequestCallback match only while Parameters stays the same. Example: {a:"1
        /// 2"} encodes to a=1%202, a length of 7.
        /// </summary>
        public string PostRequest(string url, POSTRequestHandler requestHandler = null)
        {
            if (requestHandler == null) requestHandler = new POSTRequestHandler();

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
            requestHandler.Request = httpRequest;

            httpRequest.Method = "POST";
            
            byte[] data = requestHandler.RequestData;

            httpRequest.ContentType = "application/x-www-form-urlencoded";
            httpRequest.ContentLength = data.Length;

            allDone.Reset();
            // RequestCallback writes the body and then starts the response; the RespCallback that
            // sets allDone also wakes this thread.
            httpRequest.BeginGetRequestStream(new AsyncCallback(RequestCallback), requestHandler);
            allDone.WaitOne();

            if (requestHandler.Exception != null)
                throw requestHandler.Exception;

            requestHandler.RequestEnded();

            return requestHandler.Response;
        }

        /// <summary>
        /// Writes the body, then, unless cancellation was requested, starts the response and waits
        /// on allDone with RespCallback. The event is manual-reset and stays set, so the Set after
        /// it only repeats the signal. If cancelled after writing, no response is read and the
        /// caller gets an empty Response.
        /// </summary>
        private async void RequestCallback(IAsyncResult asynchronousResult)
        {
            POSTRequestHandler handler = (POSTRequestHandler)asynchronousResult.AsyncState;
            try
            {
                HttpWebRequest httpRequest = handler.Request;

                using (Stream requestStream = httpRequest.EndGetRequestStream(asynchronousResult))
                {
                    byte[] data = handler.RequestData;

                    await requestStream.WriteAsync(data, 0, data.Length, handler.CancellationToken.Token);

                    if (!handler.CancellationToken.IsCancellationRequested)
                    {
                        httpRequest.BeginGetResponse(new AsyncCallback(RespCallback), handler);
                        allDone.WaitOne();
                    }


                }

                allDone.Set();
            }
            catch (Exception ex)
            {
                handler.Exception = ex;
                allDone.Set();
            }
        }
        #endregion POST
    }

    /// <summary>
    /// Saves the body to LocalPath and tracks size and speed; Init sets the paths and a new
    /// cancellation source before a download.
    /// </summary>
    public class FileRequestHandler : RequestHandler
    {
        public string RemotePath { get; private set; }

        public string LocalPath { get; private set; }
        public string RelPath { get; private set; }

        /// <summary>
        /// Bytes per second, recomputed once more than 500 ms have passed since the last update;
        /// example: 64000 bytes over 640 ms gives 100000.
        /// </summary>
        public float DownloadSpeed { get; private set; }

        /// <summary>
        /// Taken from the response ContentLength, which HttpWebResponse reports as -1 when the
        /// server sends no length.
        /// </summary>
        public long TotalSize { get; private set; }

        public long DownloadedSize { get; private set; }
        private DateTime lastTimeUpdatedDlSpeed;
        private long downloadedSizeSinceLastTimeUpdate;
        private const int UpdateDlSpeedTickMs = 500;

        private FileStream outputFileStream;

        public FileRequestHandler()
        {
        }

        public void Init(string remotePath, string localPath, string relPath)
        {
            this.RemotePath = remotePath;
            this.LocalPath = localPath;
            this.RelPath = relPath;

            this.TotalSize = 0;
            this.downloadedSizeSinceLastTimeUpdate = 0;

            this.CancellationToken = new CancellationTokenSource();

        }

        public event EventHandler DownloadStarted;
        public event EventHandler DownloadEnded;

        public void OnDownloadStart()
        {
            lastTimeUpdatedDlSpeed = DateTime.UtcNow;

            if (DownloadStarted != null) this.DownloadStarted(this, EventArgs.Empty);
        }
        public void OnDownloadEnd()
        {
            if (DownloadEnded != null) this.DownloadEnded(this, EventArgs.Empty);
        }

        #region Events
        /// <summary>
        /// File.Create replaces any existing file at LocalPath; the file stays open until
        /// RequestEnded or ExceptionReceived closes it.
        /// </summary>
        public override void RequestStarted(HttpWebResponse response)
        {
            base.RequestStarted(response);

            outputFileStream = File.Create(this.LocalPath);

            this.TotalSize = response.ContentLength;

            OnDownloadStart();
        }

        /// <summary>
        /// Small chunks add up in downloadedSizeSinceLastTimeUpdate until the 500 ms window passes;
        /// then the speed is computed and the window restarts.
        /// </summary>
        public override void DataReceived(int bytesRead, byte[] data)
        {
            DownloadedSize += bytesRead;

            DateTime now = DateTime.UtcNow;
            double elapsed = now.Subtract(lastTimeUpdatedDlSpeed).TotalMilliseconds;
            downloadedSizeSinceLastTimeUpdate += bytesRead;

            if (elapsed > UpdateDlSpeedTickMs)
            {
                DownloadSpeed = (float)(downloadedSizeSinceLastTimeUpdate * 1000.0 / elapsed);
                lastTimeUpdatedDlSpeed = DateTime.UtcNow;
                downloadedSizeSinceLastTimeUpdate = 0;
            }

            outputFileStream.Write(data, 0, bytesRead);
        }

        /// <summary>
        /// Closes the response, then the file, then raises DownloadEnded.
        /// </summary>
        public override void RequestEnded()
        {
            base.RequestEnded();

            outputFileStream.Close();

            OnDownloadEnd();
        }

        /// <summary>
        /// The file is null when the failure came before RequestStarted; DownloadEnded is raised on
        /// failure too, and the sizes return to zero.
        /// </summary>
        protected override void ExceptionReceived()
        {
            base.ExceptionReceived();

            if (outputFileStream != null) outputFileStream.Close();

            OnDownloadEnd();

            this.DownloadedSize = 0;
            this.TotalSize = 0;
        }

        #endregion
    }

    /// <summary>
    /// Gathers the response body as UTF-8 text, and carries the cancellation source, the request
    /// and any failure between MoreWebClient's callbacks and the caller.
    /// </summary>
    public class RequestHandler
    {
        public CancellationTokenSource CancellationToken { get; protected set; }
        public HttpWebRequest Request { get; set; }

        public String Response
        {
            get { return responseBuilder.ToString(); }
        }

        private Exception exception;
        /// <summary>
        /// Setting this runs ExceptionReceived at once, on the callback thread; MoreWebClient
        /// rethrows the stored value after its wait.
        /// </summary>
        public Exception Exception
        {
            get { return exception; }
            set
            {
                exception = value;
                ExceptionReceived();
            }
        }

        private HttpWebResponse response;

        private StringBuilder responseBuilder;
        private Decoder decoder = Encoding.UTF8.GetDecoder();

        public RequestHandler(CancellationTokenSource cancellationToken = null)
        {
            this.CancellationToken = cancellationToken != null ? cancellationToken : new CancellationTokenSource();

            responseBuilder = new StringBuilder("");
        }

        #region publics
        /// <summary>
        /// The callbacks pass the token to WriteAsync and ReadAsync and also check it after each
        /// call.
        /// </summary>
        public void Cancel()
        {
            if(CancellationToken != null) CancellationToken.Cancel();
        }
        #endregion publics

        #region events
        public virtual void RequestStarted(HttpWebResponse response)
        {
            this.response = response;
        }

        public virtual void DataReceived(int bytesRead, byte[] data)
        {
            // The decoder keeps the bytes of a multi-byte character split across two reads.
            var chars = new char[decoder.GetCharCount(data, 0, bytesRead)];
            decoder.GetChars(data, 0, bytesRead, chars, 0);
            responseBuilder.Append(chars);
        }

        protected virtual void ExceptionReceived()
        {
            CloseStream();
        }

        public virtual void RequestEnded()
        {
            CloseStream();
        }

        /// <summary>
        /// Closes the HttpWebResponse stored by RequestStarted; there is nothing to close when the
        /// request failed before a response arrived.
        /// </summary>
        protected void CloseStream()
        {
            if (response != null) response.Close();
        }

        #endregion events
    }

    public class POSTRequestHandler : RequestHandler
    {
        public POSTRequestHandler(CancellationTokenSource cancellationToken = null) : base(cancellationToken) { }
        public POSTRequestHandler(MoreWebClient.Parameters parameters, CancellationTokenSource cancellationToken = null)
            : base(cancellationToken)
        {
            Parameters = parameters;
        }

        public MoreWebClient.Parameters Parameters { get; set; }

        /// <summary>
        /// With no Parameters the body is empty and ContentLength is 0; otherwise it is the UTF-8
        /// bytes of EncodedString.
        /// </summary>
        public byte[] RequestData { get { return Parameters == null ? new byte[0] : Encoding.UTF8.GetBytes(Parameters.EncodedString); } }
    }
}
