/*
 * Sends one HTTP call asynchronously and reports its outcome through the ServiceCallCompleted
 * event. The BeginServiceCall overloads all funnel into the six-argument one, which serializes a
 * non-Stream payload to JSON or XML text. GET goes through WebClient.DownloadStringAsync, while
 * POST and every other verb go to PerformPost. PerformPost uploads text with WebClient, or streams
 * a Stream payload through HttpWebRequest in a two-step callback chain. The completion handlers
 * and stream callbacks report a result or an error, together with the caller's state object,
 * through OnServiceCallCompleted.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using pellenix.system.webservice.models;

namespace pellenix.system.webservice.tunnel
{
    public class RestfulServiceWrapper
    {
        public const String DEFAULT_TUNNELED_VERB_HEADER = "X-HTTP-Method-Override";

        public RestfulServiceWrapper()
        {
        }

        public void BeginServiceCall(System.Uri uri)
        {
            this.BeginServiceCall(uri, null);
        }

        /// <summary>
        /// Defaults to GET with JSON, no payload and the default override header.
        /// </summary>
        public void BeginServiceCall(System.Uri uri, object state)
        {
            this.BeginServiceCall(uri, HttpVerbTypes.GET, null, MessageFormat.JSON, null, state);
        }

        public void BeginServiceCall(System.Uri uri, String verb, object payload, MessageFormat messageFormat)
        {
            this.BeginServiceCall(uri, verb, payload, messageFormat, null);
        }

        public void BeginServiceCall(System.Uri uri, String verb, object payload, MessageFormat messageFormat, object state)
        {
            this.BeginServiceCall(uri, verb, payload, messageFormat, null, state);
        }

        /// <summary>
        /// The payload and format are ignored for GET, because DownloadStringAsync sends no body.
        /// </summary>
        public void BeginServiceCall(System.Uri uri, String verb, object payload, MessageFormat messageFormat, String tunneledVerbHeader, object state)
        {
            String content = null;
            bool isStreamPayload = (payload is Stream);
            string contentType = null;

            // A null or empty header name falls back to X-HTTP-Method-Override.
            if (string.IsNullOrEmpty(tunneledVerbHeader))
                tunneledVerbHeader = DEFAULT_TUNNELED_VERB_HEADER;

            if (payload != null)
            {
                switch (messageFormat)
                {
                    case MessageFormat.JSON:
                        contentType = "application/json";

                        // A Stream payload stays unserialized here and is handed on as-is in data.
                        content = isStreamPayload ? null : Serialization.SerializeToJson(payload);
                        break;
                    case MessageFormat.XML:
                        contentType = "application/xml";

                        content = isStreamPayload ? null : Serialization.SerializeToXml(payload);
                        break;
                }
            }

            // With no payload, contentType stays null and an empty string is posted without a
            // Content-Type header.
            if (content == null)
                content = String.Empty;
            // This type decides the branch in PerformPost: a string is uploaded through WebClient
            // and a Stream through HttpWebRequest.
            object data = isStreamPayload ? payload : content;

            // A new client is made for every call, so the event handlers attached below never
            // accumulate on a shared instance.
            WebClient client = new WebClient();

            switch (verb)
            {
                case HttpVerbTypes.GET:
                    client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(WebClient_DownloadStringCompleted);
                    client.DownloadStringAsync(uri, state);
                    break;
                
                case HttpVerbTypes.POST:
                    this.PerformPost(client, uri, verb, contentType, data, state);
                    break;
                
                // Any verb other than GET or POST is tunneled. For example, PUT goes out as a POST
                // carrying the header X-HTTP-Method-Override: PUT.
                default:
                    client.Headers[tunneledVerbHeader] = verb;

                    this.PerformPost(client, uri, HttpVerbTypes.POST, contentType, data, state);
                    break;
            }
        }

        public event EventHandler<ServiceCallCompletedEventArgs> ServiceCallCompleted;

        private void OnServiceCallCompleted(String result, Exception error, Object state)
        {
            // The event is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a null invocation.
            var serviceCallCompleted = this.ServiceCallCompleted;

            if (serviceCallCompleted != null)
            {
                serviceCallCompleted(
                    this,
                    new ServiceCallCompletedEventArgs(
                        result,
                        error,
                        state));
            }
        }

        private void PerformPost(WebClient client, Uri uri, String verb, String contentType, object data, object state)
        {
            // Content-Type is set only on the text path. A Stream always goes out as
            // binary/octet-stream, whatever messageFormat was.
            if (data is String)
            {
                if (contentType != null)
                    client.Headers["Content-Type"] = contentType;

                client.UploadStringCompleted += new UploadStringCompletedEventHandler(WebClient_UploadStringCompleted);
                client.UploadStringAsync(uri, verb, (String)data, state);
            }
            else
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
                // Copying the client's headers carries a tunneled-verb header onto the raw
                // request.
                request.Headers = client.Headers;
                request.Method = verb;
                request.ContentType = "binary/octet-stream";

                try
                {
                    // The request, stream and state ride along as an object array that the
                    // callback unpacks by position.
                    request.BeginGetRequestStream(
                        new AsyncCallback(this.WebRequest_GetRequestStreamCallback),
                        new Object[] { request, data, state });
                }
                catch (Exception ex)
                {
                    // A synchronous failure to start the request is reported through the same
                    // event as an asynchronous one.
                    this.OnServiceCallCompleted(null, ex, state);
                }
            }
        }

        #region NOT USE
        private bool isServiceReturnError(String result)
        {
            bool isSuccess = false;
            try
            {
                isSuccess = Serialization.DeserializeFromJson<RESTResult>(result).Result.Success;
            }
            catch { }
            return !isSuccess;
        }
        #endregion

        private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.OnServiceCallCompleted(null, e.Error, e.UserState);
            }
            else
            {
                this.OnServiceCallCompleted(e.Result, null, e.UserState);
            }
        }

        private void WebClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.OnServiceCallCompleted(null, e.Error, e.UserState);
            }
            else
            {
                this.OnServiceCallCompleted(e.Result, null, e.UserState);
            }
        }

        private void WebRequest_GetRequestStreamCallback(IAsyncResult result)
        {
            Object[] context = (Object[])result.AsyncState;

            HttpWebRequest request = (HttpWebRequest)context[0];
            Stream data = (Stream)context[1];
            Object state = context[2];

            try
            {
                // Wrapping data in using closes the caller's payload stream once it has been
                // copied.
                using (Stream dataToPost = data)
                using (Stream requestStream = request.EndGetRequestStream(result))
                {
                    Int32 bytesWritten = 0;
                    Byte[] buffer = new Byte[4096];

                    // The copy runs in 4096-byte chunks and stops after the read that returns 0.
                    // That final pass writes zero bytes.
                    do
                    {
                        bytesWritten = data.Read(buffer, 0, buffer.Length);

                        requestStream.Write(buffer, 0, bytesWritten);
                    }
                    while (bytesWritten > 0);
                }

                // The response is requested only after the request stream has been disposed, which
                // finishes the body.
                request.BeginGetResponse(new AsyncCallback(this.WebRequest_GetResponseStreamCallback),
                    new Object[] { request, state });
            }
            catch (Exception ex)
            {
                this.OnServiceCallCompleted(null, ex, state);
            }
        }

        private void WebRequest_GetResponseStreamCallback(IAsyncResult result)
        {
            Object[] context = (Object[])result.AsyncState;

            HttpWebRequest request = (HttpWebRequest)context[0];
            Object state = context[1];

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result))
                {
                    // A status outside 2xx completes the call with this error alone; the body is
                    // not read.
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                    {
                        this.OnServiceCallCompleted(null,
                            new WebException(response.StatusDescription, WebExceptionStatus.UnknownError),
                            state);
                        return;
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        // A 2xx body is read whole as text and passed on as the result.
                        this.OnServiceCallCompleted(reader.ReadToEnd(), null, state);
                    }
                }
            }
            catch (Exception ex)
            {
                this.OnServiceCallCompleted(null, ex, state);
            }
        }
    }
}
