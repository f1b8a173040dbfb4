/*
 * Tests RestfulServiceWrapper against a loopback HTTP listener that echoes each request back as
 * text. Call begins one request and waits for ServiceCallCompleted, checking that the event fires
 * once and returns the caller's state. The tests cover plain, tunnelled and stream calls, a 201
 * answer and a refused connection. They also round-trip an object through the Serialization XML
 * and JSON helpers.
 */
#region
using System;
using System.IO;
using System.Net;
using System.Threading;
using pellenix.system.webservice.tunnel;
using Xunit;
#endregion
namespace pellenix.system.webservice.tests
{
    /// <summary>
    /// REST calls against an echo server on 127.0.0.1, and serialization to XML and JSON.
    /// </summary>
    public class TunnelTests : IDisposable
    {
        #region nested types
        public class Sample
        {
            public String Name { get; set; }

            public int Count { get; set; }
        }
        #endregion
        //------------------------------------------------------------------------
        #region member fields
        private readonly HttpListener m_listener = new HttpListener();
        /// <summary>
        /// The port comes from FreePort, so each test instance listens on its own port.
        /// </summary>
        private readonly String m_baseUri = String.Format("http://127.0.0.1:{0}/", UploadTests.FreePort());
        #endregion
        //------------------------------------------------------------------------
        #region setup
        /// <summary>
        /// Starts a server that answers each call with "verb|override header|content type|body in
        /// hex", with the status given in the query, if any.
        /// </summary>
        public TunnelTests()
        {
            // HttpListener prefixes must end in "/", which the format above supplies.
            m_listener.Prefixes.Add(m_baseUri);
            m_listener.Start();
            Thread worker = new Thread(() =>
            {
                // Close makes GetContext throw; the catch swallows that, and IsListening then ends
                // the loop.
                while (m_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = m_listener.GetContext();
                        MemoryStream body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        String status = context.Request.QueryString["status"];
                        // A query such as "?status=201" sets the status code to 201; without one,
                        // the answer is 200.
                        context.Response.StatusCode = status == null ? 200 : int.Parse(status);
                        using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                        {
                            // When a header or content type is absent, String.Join writes an empty
                            // field, which gives answers such as "GET|||".
                            writer.Write(String.Join("|", context.Request.HttpMethod, context.Request.Headers[RestfulServiceWrapper.DEFAULT_TUNNELED_VERB_HEADER],
                                context.Request.ContentType, Convert.ToHexString(body.ToArray())));
                        }
                    }
                    catch (Exception)
                    {
                        // the listener was closed
                    }
                }
            });
            // As a background thread, the worker does not keep the test process alive after
            // Dispose.
            worker.IsBackground = true;
            worker.Start();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        /// <summary>
        /// Begins one call and gives its completion, after checking that it completes exactly once
        /// and hands back its state.
        /// </summary>
        private static ServiceCallCompletedEventArgs Call(Action<RestfulServiceWrapper, Object> begin)
        {
            // A fresh object lets Assert.Same prove that the completion carries this exact state.
            Object state = new Object();
            int count = 0;
            ServiceCallCompletedEventArgs completion = null;
            RestfulServiceWrapper wrapper = new RestfulServiceWrapper();
            wrapper.ServiceCallCompleted += (sender, e) =>
            {
                completion = e;
                // The count is incremented atomically because the completion may be raised on
                // another thread.
                Interlocked.Increment(ref count);
            };
            begin(wrapper, state);
            // Waits up to 200 × 50 ms, ten seconds, for the first completion.
            for (int i = 0; i < 200 && count == 0; i++)
            {
                Thread.Sleep(50);
            }
            // The extra half second gives a second completion time to arrive, so a count of 1
            // shows the event fired only once.
            Thread.Sleep(500);
            Assert.Equal(1, count);
            Assert.Same(state, completion.State);
            return completion;
        }
        #endregion
        //------------------------------------------------------------------------
        #region tests
        [Fact]
        public void EachVerbAndBodyReachesTheServer()
        {
            Uri uri = new Uri(m_baseUri);
            Sample sample = new Sample { Name = "a", Count = 2 };
            // The body is hex-encoded the same way the server echoes it, so the strings can be
            // compared directly.
            String json = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(Serialization.SerializeToJson(sample)));

            Assert.Equal("GET|||", Call((wrapper, state) => wrapper.BeginServiceCall(uri, state)).Result);
            Assert.Equal("POST||application/json|" + json, Call((wrapper, state) => wrapper.BeginServiceCall(uri, "POST", sample, MessageFormat.JSON, state)).Result);
            // A PUT goes out as a POST carrying the verb in the override header; a null body sends
            // no content type and no bytes.
            Assert.Equal("POST|PUT||", Call((wrapper, state) => wrapper.BeginServiceCall(uri, "PUT", null, MessageFormat.JSON, state)).Result);
            // A stream body is sent as is, with binary/octet-stream, and its bytes come back as
            // "0001FF".
            Assert.Equal("POST|DELETE|binary/octet-stream|0001FF", Call((wrapper, state) => wrapper.BeginServiceCall(uri, "DELETE", new MemoryStream(new byte[] { 0, 1, 255 }), MessageFormat.JSON, state)).Result);
        }

        [Fact]
        public void AStreamAnsweredWithCreatedCompletesOnceWithTheBody()
        {
            // The query makes the server answer 201 Created, which the call must treat as success
            // and deliver with the body.
            ServiceCallCompletedEventArgs completion = Call((wrapper, state) => wrapper.BeginServiceCall(new Uri(m_baseUri + "?status=201"), "POST", new MemoryStream(new byte[] { 1 }), MessageFormat.JSON, state));

            Assert.Null(completion.Error);
            Assert.Equal("POST||binary/octet-stream|01", completion.Result);
        }

        [Fact]
        public void ARefusedConnectionCompletesOnceWithTheError()
        {
            // Nothing listens on this port, so the connection is refused.
            Uri uri = new Uri(String.Format("http://127.0.0.1:{0}/", UploadTests.FreePort()));

            ServiceCallCompletedEventArgs completion = Call((wrapper, state) => wrapper.BeginServiceCall(uri, "PUT", null, MessageFormat.JSON, state));

            Assert.NotNull(completion.Error);
            // Reading Result must throw the very exception stored in Error.
            Assert.Same(completion.Error, Assert.ThrowsAny<Exception>(() => completion.Result));
        }

        [Fact]
        public void SerializationRoundTripsThroughXmlAndJson()
        {
            // The name holds "<", "&" and ">", which the XML form has to escape and restore.
            Sample sample = new Sample { Name = "pellenix <&>", Count = 42 };

            Sample fromXml = Serialization.DeserializeFromXml<Sample>(Serialization.SerializeToXml(sample));
            Sample fromJson = Serialization.DeserializeFromJson<Sample>(Serialization.SerializeToJson(sample));

            Assert.Equal(new Object[] { sample.Name, sample.Count, sample.Name, sample.Count }, new Object[] { fromXml.Name, fromXml.Count, fromJson.Name, fromJson.Count });
        }
        #endregion
    }
}
