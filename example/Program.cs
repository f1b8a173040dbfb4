/*
 * Uploads the files named after the service address and prints a console line for each upload
 * event, then exits once all work has ended. Main sets the process-wide service addresses,
 * collects the files, and subscribes to the events. It hands five URI and format pairs to Perform,
 * then starts the upload with InitiateUpload. It blocks until UploadCompleted sets an event, then
 * polls until every completed file has also been published.
 */
#region
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using pellenix.system.webservice.models;
using pellenix.system.webservice.service;
using pellenix.system.webservice.tunnel;
#endregion
namespace example
{
    /// <summary>
    /// Uploads the files named on the command line to the upload service at the address given
    /// first (the stand-in's routes), printing a line for each event.
    /// Usage: Example http://127.0.0.1:5080 FILE...
    /// </summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            // Per SettingsTests, only the first CreateInstance in a process takes effect, so the
            // URIs below are read back from the configuration rather than built from args[0]
            // again.
            WebServiceConfiguration.CreateInstance(args[0] + "/upload", args[0] + "/queue");
            Uri uploadUri = new Uri(WebServiceConfiguration.UploadServiceAddress);
            Uri queueUri = new Uri(WebServiceConfiguration.QueueServiceAddress);
            List<FileInfo> files = new List<FileInfo>();
            // Starts at 1 because args[0] is the service address; with only an address given, the
            // list stays empty.
            for (int i = 1; i < args.Length; i++)
            {
                files.Add(new FileInfo(args[i]));
            }

            UploadUtility utility = new UploadUtility();
            ManualResetEvent completed = new ManualResetEvent(false);
            utility.UploadFileStarted += (sender, e) => Console.WriteLine("started   {0}", e.File.File.Name);
            // Key is the request id the service returned from initiate; it reads long.MaxValue if
            // none was given.
            utility.UploadFileCompleted += (sender, e) => Console.WriteLine("completed {0} (request {1})", e.File.File.Name, e.File.Key);
            utility.UploadFailed += (sender, e) => Console.WriteLine("failed    {0}: {1}", e.File.File.Name, e.Error);
            utility.UploadProgressChanged += (sender, e) =>
            {
                // The format pads the total to five characters with one decimal, so 42.5 prints as
                // " 42.5" and 100 as "100.0".
                Console.Write("progress  {0,5:0.0}%", e.TotalPercent);
                foreach (FileProgress file in e.Files)
                {
                    Console.Write("  {0} {1:0.0}%", file.File.File.Name, file.Percent);
                }
                Console.WriteLine();
            };
            utility.UploadCompleted += (sender, e) => completed.Set();

            // The five pairs are initiate, block, finalize, cancel and queue; the queue URI
            // already ends in /queue, so its format adds only the query.
            utility.Perform(files,
                uploadUri, "{BaseUri}/initiate?fileName={fileName}&fileSize={fileSize}&blockSize={blockSize}",
                uploadUri, "{BaseUri}/block?requestID={requestID}&numberFileBlock={numberFileBlock}&previousCRC={previousCRC}&dataLen={dataLen}",
                uploadUri, "{BaseUri}/finalize?requestID={requestID}&fullCRC={fullCRC}",
                uploadUri, "{BaseUri}/cancel?requestID={requestID}",
                queueUri, "{BaseUri}?webRequestId={webRequestId}");
            utility.InitiateUpload();
            completed.WaitOne();

            // Publishing is queued after a file completes; wait for its answer before leaving.
            foreach (FileWrapper file in utility.Files)
            {
                // Files that never completed, such as failed or unsupported ones, are skipped; the
                // others are checked every 50 ms.
                while (file.IsUploadCompleted && !file.IsUploadPublished)
                {
                    Thread.Sleep(50);
                }
            }
            Console.WriteLine("upload completed");
        }
    }
}
