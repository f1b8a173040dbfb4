// STAND-IN: the upload web service (WebService.UploadController) and its queue service can't be
// had here, so this small program plays both on 127.0.0.1 for the example and the tests. It does
// the real work: it keeps each upload's bytes and running CRC-32, checks block order, previousCRC
// and dataLen, stores finalized files under their names in its folder, drops cancelled uploads and
// records queued ones. Its routes are its own:
//   PUT    /upload/initiate?fileName=&fileSize=&blockSize=
//   PUT    /upload/block?requestID=&numberFileBlock=&previousCRC=&dataLen=   (body = the block)
//   PUT    /upload/finalize?requestID=&fullCRC=
//   DELETE /upload/cancel?requestID=
//   PUT    /queue?webRequestId=
// A POST with an X-HTTP-Method-Override header counts as the verb that header names.
#region
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
#endregion
namespace stubs
{
    /// <summary>
    /// Stand-in for the upload and queue services: answers every call, one at a time, with a
    /// RESTResult in JSON.
    /// </summary>
    public class UploadService
    {
        #region nested types
        /// <summary>
        /// An upload that has been initiated and not yet finalized or cancelled.
        /// </summary>
        private class OpenUpload
        {
            public String FileName;
            public long FileSize;
            public int NextBlock;
            public readonly MemoryStream Data = new MemoryStream();
            public readonly Crc32 Crc = new Crc32();
        }
        #endregion
        //------------------------------------------------------------------------
        #region member fields
        private readonly HttpListener m_listener = new HttpListener();
        private readonly String m_folder;
        private readonly Dictionary<long, OpenUpload> m_uploads = new Dictionary<long, OpenUpload>();
        private readonly HashSet<long> m_finalized = new HashSet<long>();
        private readonly ConcurrentQueue<long> m_canceled = new ConcurrentQueue<long>();
        private readonly ConcurrentQueue<long> m_queued = new ConcurrentQueue<long>();
        private long m_lastId;
        #endregion
        //------------------------------------------------------------------------
        #region constructor
        public UploadService(int port, String folder)
        {
            m_folder = folder;
            Directory.CreateDirectory(folder);
            m_listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
        }
        #endregion
        //------------------------------------------------------------------------
        #region properties
        /// <summary>
        /// Request ids of the uploads cancelled so far.
        /// </summary>
        public IEnumerable<long> Canceled
        {
            get
            {
                return m_canceled;
            }
        }

        /// <summary>
        /// Request ids of the uploads queued for publishing so far.
        /// </summary>
        public IEnumerable<long> Queued
        {
            get
            {
                return m_queued;
            }
        }
        #endregion
        //------------------------------------------------------------------------
        #region methods
        /// <summary>
        /// Usage: UploadService PORT FOLDER
        /// </summary>
        public static void Main(String[] args)
        {
            UploadService service = new UploadService(int.Parse(args[0]), args[1]);
            service.Start();
            Console.WriteLine("Upload service stand-in on http://127.0.0.1:{0}/, storing into {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            Thread worker = new Thread(Listen);
            worker.IsBackground = true;
            worker.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    Answer(m_listener.GetContext());
                }
                catch (Exception)
                {
                    // the listener was closed, or the client went away
                    if (!m_listener.IsListening)
                    {
                        return;
                    }
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            bool success = true;
            String type;
            String body;
            try
            {
                body = Handle(context.Request, out type);
            }
            catch (Exception error)
            {
                success = false;
                type = "System.String";
                body = error.Message;
            }
            String json = JsonSerializer.Serialize(new { Result = new { Success = success, Data = new { MessageBodyType = type, MessageBody = body } } });
            byte[] answer = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Does the work of one call and gives its answer; a failure throws with the message to send.
        /// </summary>
        private String Handle(HttpListenerRequest request, out String type)
        {
            String verb = request.Headers["X-HTTP-Method-Override"] ?? request.HttpMethod;
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
            type = "System.Int64";
            switch (verb + " " + request.Url.AbsolutePath)
            {
                case "PUT /upload/initiate":
                    long id = Interlocked.Increment(ref m_lastId);
                    OpenUpload upload = new OpenUpload();
                    upload.FileName = Path.GetFileName(query["fileName"]);
                    upload.FileSize = long.Parse(query["fileSize"]);
                    m_uploads[id] = upload;
                    return id.ToString();

                case "PUT /upload/block":
                    upload = Find(long.Parse(query["requestID"]));
                    byte[] block = ReadBody(request);
                    if (int.Parse(query["numberFileBlock"]) != upload.NextBlock)
                    {
                        throw new Exception(String.Format("Block {0} is not the next block, {1}.", query["numberFileBlock"], upload.NextBlock));
                    }
                    if (uint.Parse(query["previousCRC"]) != upload.Crc.GetCurrentHashAsUInt32())
                    {
                        throw new Exception(String.Format("previousCRC {0} does not match the CRC of the data received, {1}.", query["previousCRC"], upload.Crc.GetCurrentHashAsUInt32()));
                    }
                    if (int.Parse(query["dataLen"]) != block.Length)
                    {
                        throw new Exception(String.Format("dataLen {0} does not match the block's {1} bytes.", query["dataLen"], block.Length));
                    }
                    upload.Data.Write(block, 0, block.Length);
                    upload.Crc.Append(block);
                    upload.NextBlock++;
                    type = "System.UInt32";
                    return upload.Crc.GetCurrentHashAsUInt32().ToString();

                case "PUT /upload/finalize":
                    id = long.Parse(query["requestID"]);
                    upload = Find(id);
                    if (upload.Data.Length != upload.FileSize || uint.Parse(query["fullCRC"]) != upload.Crc.GetCurrentHashAsUInt32())
                    {
                        throw new Exception(String.Format("The upload holds {0} of {1} bytes with CRC {2}; fullCRC is {3}.", upload.Data.Length, upload.FileSize, upload.Crc.GetCurrentHashAsUInt32(), query["fullCRC"]));
                    }
                    File.WriteAllBytes(Path.Combine(m_folder, upload.FileName), upload.Data.ToArray());
                    m_uploads.Remove(id);
                    m_finalized.Add(id);
                    return id.ToString();

                case "DELETE /upload/cancel":
                    id = long.Parse(query["requestID"]);
                    Find(id);
                    m_uploads.Remove(id);
                    m_canceled.Enqueue(id);
                    return id.ToString();

                case "PUT /queue":
                    id = long.Parse(query["webRequestId"]);
                    if (!m_finalized.Contains(id))
                    {
                        throw new Exception(String.Format("No finalized upload with request id {0}.", id));
                    }
                    m_queued.Enqueue(id);
                    return id.ToString();

                default:
                    throw new Exception(String.Format("No route for {0} {1}.", verb, request.Url.AbsolutePath));
            }
        }

        private OpenUpload Find(long requestId)
        {
            OpenUpload upload;
            if (!m_uploads.TryGetValue(requestId, out upload))
            {
                throw new Exception(String.Format("No open upload with request id {0}.", requestId));
            }
            return upload;
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }
        #endregion
    }
}
