/*
 * Runs whole uploads through UploadUtility against UploadService on a free loopback port. The
 * service checks block order, previousCRC and data length, and stores finalized files under
 * m_stored. Each test creates source files in a temporary folder and calls Upload. Upload blocks
 * until the UploadCompleted or UploadCanceled handler sets m_completed. Assertions then check the
 * recorded events, the stored files and the ids the service queued or cancelled. Dispose stops the
 * service and deletes the folder.
 */
#region
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using pellenix.system.webservice.models;
using pellenix.system.webservice.service;
using stubs;
using Xunit;
#endregion
namespace pellenix.system.webservice.tests
{
    /// <summary>
    /// Uploads through UploadUtility against the upload service stand-in, started per test on
    /// a free loopback port.
    /// </summary>
    public class UploadTests : IDisposable
    {
        #region constants
        /// <summary>
        /// Kept as a constant so a test can replace one placeholder, as
        /// AServiceErrorFailsTheFileAndCancelsIt does with previousCRC.
        /// </summary>
        private const String BLOCK_FORMAT = "{BaseUri}/block?requestID={requestID}&numberFileBlock={numberFileBlock}&previousCRC={previousCRC}&dataLen={dataLen}";
        #endregion
        //------------------------------------------------------------------------
        #region member fields
        private readonly String m_folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// A subfolder, so only files the service stores appear here, never the source files
        /// created in m_folder.
        /// </summary>
        private readonly String m_stored;
        private readonly Uri m_baseUri;
        private readonly UploadService m_service;
        /// <summary>
        /// The file of 128 * 1024 + 1 bytes in InvalidFilesFailAndAreNotSentWhileTheOthersGoOn is
        /// one byte over the last argument.
        /// </summary>
        private readonly UploadUtility m_utility = new UploadUtility(2, 1024, 128 * 1024);
        private readonly ManualResetEventSlim m_completed = new ManualResetEventSlim();
        /// <summary>
        /// Event handlers can run on other threads, so Record adds lines under a lock.
        /// </summary>
        private readonly List<String> m_events = new List<String>();
        #endregion
        //------------------------------------------------------------------------
        #region setup
        public UploadTests()
        {
            int port = FreePort();
            m_stored = Path.Combine(m_folder, "stored");
            m_service = new UploadService(port, m_stored);
            m_service.Start();
            m_baseUri = new Uri(String.Format("http://127.0.0.1:{0}", port));
            m_utility.UploadFileStarted += (sender, e) => Record("started " + e.File.File.Name);
            m_utility.UploadFileCompleted += (sender, e) => Record("completed " + e.File.File.Name);
            m_utility.UploadFailed += (sender, e) => Record("failed " + e.File.File.Name + ": " + e.Error);
            m_utility.UploadCanceling += (sender, e) => Record("canceling");
            m_utility.UploadCanceled += (sender, e) => { Record("canceled"); m_completed.Set(); };
            m_utility.UploadCompleted += (sender, e) => { Record("upload completed"); m_completed.Set(); };
        }

        public void Dispose()
        {
            m_service.Stop();
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        internal static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the probe is stopped at once so
            // another listener can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Record(String line)
        {
            lock (m_events)
            {
                m_events.Add(line);
            }
        }

        private FileInfo CreateFile(String name, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes the content repeatable: two files of the same length
            // get the same bytes.
            new Random(length).NextBytes(data);
            String path = Path.Combine(m_folder, name);
            File.WriteAllBytes(path, data);
            return new FileInfo(path);
        }

        private void Upload(String blockFormat, params FileInfo[] files)
        {
            Uri upload = new Uri(m_baseUri, "upload");
            m_utility.Perform(files,
                upload, "{BaseUri}/initiate?fileName={fileName}&fileSize={fileSize}&blockSize={blockSize}",
                upload, blockFormat,
                upload, "{BaseUri}/finalize?requestID={requestID}&fullCRC={fullCRC}",
                upload, "{BaseUri}/cancel?requestID={requestID}",
                new Uri(m_baseUri, "queue"), "{BaseUri}?webRequestId={webRequestId}");
            m_utility.InitiateUpload();
            // Fails the test instead of hanging if neither UploadCompleted nor UploadCanceled
            // fires within 60 seconds.
            Assert.True(m_completed.Wait(TimeSpan.FromSeconds(60)), "the upload did not end");
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls for up to ten seconds; the final assert reports the failure if the condition
            // never held.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
        #endregion
        //------------------------------------------------------------------------
        #region tests
        [Fact]
        public void UploadsEachFileInChunksAndQueuesIt()
        {
            FileInfo first = CreateFile("first.bin", 5000);
            FileInfo second = CreateFile("second.bin", 3500);

            Upload(BLOCK_FORMAT, first, second);

            Assert.Equal(File.ReadAllBytes(first.FullName), File.ReadAllBytes(Path.Combine(m_stored, "first.bin")));
            Assert.Equal(File.ReadAllBytes(second.FullName), File.ReadAllBytes(Path.Combine(m_stored, "second.bin")));
            // Publishing is answered after a file completes, so the test waits before comparing
            // ids.
            WaitUntil(() => m_utility.Files.All(file => file.IsUploadPublished));
            Assert.Equal(m_utility.Files.Select(file => file.Key).OrderBy(id => id), m_service.Queued.OrderBy(id => id));
            // The lines are sorted because the order of events between the two files is not fixed;
            // the list also shows that no failure was raised.
            Assert.Equal(new[] { "completed first.bin", "completed second.bin", "started first.bin", "started second.bin", "upload completed" }, m_events.OrderBy(line => line));
        }

        [Fact]
        public void InvalidFilesFailAndAreNotSentWhileTheOthersGoOn()
        {
            // A 0-byte file and one a byte over the limit are both rejected, while the 2000-byte
            // file is still stored.
            Upload(BLOCK_FORMAT, CreateFile("empty.bin", 0), CreateFile("large.bin", 128 * 1024 + 1), CreateFile("valid.bin", 2000));

            Assert.Contains(m_events, line => line.StartsWith("failed empty.bin"));
            Assert.Contains(m_events, line => line.StartsWith("failed large.bin"));
            Assert.Equal(new[] { true, true, false }, m_utility.Files.Select(file => file.IsUnsupported));
            Assert.Equal(new[] { "valid.bin" }, Directory.GetFiles(m_stored).Select(Path.GetFileName));
        }

        [Fact]
        public void AServiceErrorFailsTheFileAndCancelsIt()
        {
            // The CRC-32 of no data is 0, so the first block passes; the error can only come from
            // a later block, where the service expects the CRC of the bytes received so far.
            Upload(BLOCK_FORMAT.Replace("{previousCRC}", "0"), CreateFile("broken.bin", 3000));

            Assert.Contains(m_events, line => line.StartsWith("failed broken.bin") && line.Contains("previousCRC 0 does not match"));
            Assert.Contains("upload completed", m_events);
            // The cancel call reaches the service after the failure event, so the test polls for
            // the file's request id.
            WaitUntil(() => m_service.Canceled.Contains(m_utility.Files[0].Key));
            Assert.Empty(Directory.GetFiles(m_stored));
        }

        [Fact]
        public void ProgressEndsAtOneHundredPercent()
        {
            UploadProgressEventArgs last = null;
            m_utility.UploadProgressChanged += (sender, e) => last = e;

            Upload(BLOCK_FORMAT, CreateFile("first.bin", 3000), CreateFile("second.bin", 2000));

            Assert.Equal(100, last.TotalPercent);
            Assert.All(last.Files, file => Assert.Equal(100, file.Percent));
        }

        [Fact]
        public void CancelStopsTheUploadOnTheService()
        {
            // Cancels on the first progress report; IsCancelling keeps later reports from calling
            // Cancel again.
            m_utility.UploadProgressChanged += (sender, e) =>
            {
                if (!m_utility.IsCancelling)
                {
                    m_utility.Cancel();
                }
            };

            // The longest that another thread waits for the utility's lock while the upload runs.
            long longestWait = 0;
            Thread reader = new Thread(() =>
            {
                // Keeps reading until the upload has ended, so every read happens while work is
                // under way.
                while (!m_completed.IsSet)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    int count = m_utility.UploadingCount;
                    longestWait = Math.Max(longestWait, watch.ElapsedMilliseconds);
                }
            });
            reader.Start();

            Upload(BLOCK_FORMAT, CreateFile("many.bin", 100 * 1024));

            reader.Join();
            // The upload must never hold the lock for more than 400 ms at a time.
            Assert.InRange(longestWait, 0, 400);
            // The exact order shows that neither a file nor the whole upload completed, because
            // UploadCanceled is the event that set m_completed.
            Assert.Equal(new[] { "started many.bin", "canceling", "canceled" }, m_events);
            Assert.Contains(m_utility.Files[0].Key, m_service.Canceled);
            Assert.Empty(Directory.GetFiles(m_stored));
        }

        [Fact]
        public void SettingsCannotChangeDuringAnUpload()
        {
            Exception error = null;
            // The full name Xunit.Record is needed because this class has its own Record method.
            // The setter runs inside UploadFileStarted, that is, while the upload is running.
            m_utility.UploadFileStarted += (sender, e) => error = Xunit.Record.Exception(() => m_utility.MaxUploadSize = 2048);

            Upload(BLOCK_FORMAT, CreateFile("first.bin", 2000));

            Assert.IsType<InvalidOperationException>(error);
        }
        #endregion
    }
}
