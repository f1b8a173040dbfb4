/*
 * Uploads local files to a REST service in chunks, tracking progress and raising an event at each
 * stage. Perform wraps the files, rejects those that fail validation, splits the rest into chunks
 * and queues them; InitiateUpload then starts a worker thread that runs UploadFiles. For each file
 * the worker sends an initiate PUT whose reply gives the file's Key, then its chunks one after
 * another, each reply's CRC checked against the file's, then a finalize PUT and a queue PUT. The
 * worker and the completion handlers share m_syncLock, UploadingCount, ChunkStack and FileQueue:
 * handlers push the next chunk and the worker pops it. Cancel only sets a flag; the worker then
 * sends DELETE requests and waits for their replies.
 */
#region
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using pellenix.system.webservice.models;
using pellenix.system.webservice.tunnel;
using System.Web;
#endregion
namespace pellenix.system.webservice.service
{
    /// <summary>
    /// Holds the state for one run at a time, and Perform is ignored while IsUploading is true.
    /// Subclasses can replace file wrapping, validation, the base URI and the per-chunk and
    /// per-file request hooks, since those members are virtual.
    /// </summary>
    public class UploadUtility
    {
        #region constants
        /// <summary>
        /// Template for DefaultUriFormatString. The request methods below fill the format strings
        /// passed to Perform instead, and they use other placeholder names such as requestID.
        /// </summary>
        private const string DEFAULT_URIFORMATSTRING = "{BaseUri}/{FileKey}/{TotalChunks}/{ChunkNumber}?Name={FileName}";
        /// <summary>
        /// By default one counted request is in flight at a time; the MaxUploadCount setter accepts
        /// 1 to 10.
        /// </summary>
        private const int DEFAULT_MAXUPLOADCOUNT = 1;
        // 200 KB
        private const int DEFAULT_MAXUPLOADSIZE = 204800;
        // 30 MB
        private const int DEFAULT_MAXFILESIZE = 31457280;
        /// <summary>
        /// A fraction from 0 to 1, the range the SpeedTestSizePercentage setter enforces, so 0.05
        /// means 5%.
        /// </summary>
        private const double DEFAULT_SPEEDTESTSIZE = 0.05;  // percentage
        /// <summary>
        /// The setters for the speed test minimum and maximum only require a positive value each.
        /// </summary>
        private const int DEFAULT_SPEEDTESTMIN = 32768;
        private const int DEFAULT_SPEEDTESTMAX = 204800;
        private const bool DEFAULT_PROGRESSAPPROX = true;
        /// <summary>
        /// Wait in milliseconds between passes of UploadFiles. It is also used in place of
        /// ProgressReportingFrequency when progress approximation is off.
        /// </summary>
        private const int DEFAULT_PROGRESSFREQ = 20; // milliseconds
        /// <summary>
        /// Scale applied to the estimated bytes per pass in ReportProgress; 1 leaves the estimate
        /// unchanged.
        /// </summary>
        private const double DEFAULT_PROGRESSMUL = 1; // percentage
        #endregion
        //------------------------------------------------------------------------
        #region member fields
        private string m_defaultUriFormatString = DEFAULT_URIFORMATSTRING;
        private int m_maxUploadCount;
        private int m_maxUploadSize;
        private int m_maxFileSize;
        private double m_speedTestSizePercentage;
        private int m_speedTestMinimumSize;
        private int m_speedTestMaximumSize;
        private int m_progressReportingFrequency;
        private double m_progressReportingMultiplier;
        private bool m_approximateProgress;
        private Uri m_initiateUri;
        private Uri m_uploadUri;
        private Uri m_finalizeUri;
        private Uri m_cancelUri;
        private Uri m_queueUri;
        private string m_initiateUriFormatString;
        private string m_uploadUriFormatString;
        private string m_finalizeUriFormatString;
        private string m_cancelUriFormatString;
        private string m_queueUriFormatString;
        /// <summary>
        /// Guards the collections, counters and flags below. The worker holds it on each pass and
        /// releases it only inside Monitor.Wait, and each of the five completion handlers takes it
        /// before touching shared state.
        /// </summary>
        private readonly object m_syncLock = new object();
        /// <summary>
        /// Set under m_syncLock by InitiateUpload and cleared by the worker when it finishes or
        /// cancels. While it is true, Perform and InitiateUpload return early and every setting
        /// change throws.
        /// </summary>
        private bool m_uploading;
        /// <summary>
        /// Read by the worker at the start of each pass. Once it is set, no new chunk or file is
        /// started.
        /// </summary>
        private bool m_cancelling;
        /// <summary>
        /// Every file passed to Perform, including those rejected by validation, which stay here
        /// with their error messages.
        /// </summary>
        private List<FileWrapper> m_files;
        /// <summary>
        /// All chunks of accepted files, in file order. Its count decides in InitiateUpload whether
        /// there is any work to do.
        /// </summary>
        private List<FileChunk> m_uploadData;
        /// <summary>
        /// Accepted files whose initiate request has not been sent yet. The worker dequeues one
        /// only when no chunk is waiting.
        /// </summary>
        private Queue<FileWrapper> m_fileQueue;
        /// <summary>
        /// Chunks whose previous step succeeded and that are ready to send; completion handlers
        /// push them and the worker pops them. A file has at most one chunk here or in flight,
        /// because each chunk is pushed only from the completion of the one before it.
        /// </summary>
        private Stack<FileChunk> m_chunkStack;
        /// <summary>
        /// Sum of DataLength over UploadData, computed at the end of Perform.
        /// </summary>
        private long m_totalBytes;
        /// <summary>
        /// Requests in flight that count toward MaxUploadCount. It goes up when initiate, chunk and
        /// finalize requests are sent and down in their completion handlers. Cancel and queue
        /// requests are never counted.
        /// </summary>
        private int m_uploadingCount;
        /// <summary>
        /// One progress record per chunk in UploadData. ReportProgress adds estimates to these
        /// records and sets completed chunks to their full length.
        /// </summary>
        private readonly List<ChunkProgress> m_chunkProgress;
        /// <summary>
        /// Together with m_totalUploadDuration, a running total over every finished chunk request,
        /// failed ones included, that feeds TransferRate. ResetTracking clears neither, so both
        /// build up across runs on the same instance.
        /// </summary>
        private long m_totalBytesUploaded;
        private long m_totalUploadDuration;
        /// <summary>
        /// Bytes per unit of TotalUploadDuration. It is recomputed after each chunk, and only when
        /// progress approximation is on.
        /// </summary>
        private double m_transferRate;
        #endregion
        //------------------------------------------------------------------------
        #region properties
        protected virtual Uri DefaultBaseUri { get; set; }

        protected virtual string DefaultUriFormatString
        {
            get
            {
                return m_defaultUriFormatString;
            }
            set
            {
                m_defaultUriFormatString = value;
            }
        }

        /// <summary>
        /// Caps how many counted requests the worker lets run at once. Like every setter here, it
        /// calls CheckIfCanChangeSetting first and throws InvalidOperationException while an upload
        /// runs.
        /// </summary>
        public int MaxUploadCount
        {
            get
            {
                return m_maxUploadCount;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 1 || value > 10)
                {
                    throw new ArgumentOutOfRangeException("value", "MaxUploadCount must be between 1 and 10.");
                }
                m_maxUploadCount = value;
            }
        }

        /// <summary>
        /// Chunk length limit in bytes. It is passed to FileChunk.CreateChunks and sent as
        /// blockSize in the initiate request.
        /// </summary>
        public int MaxUploadSize
        {
            get
            {
                return m_maxUploadSize;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "MaxUploadSize must be positive.");
                }
                m_maxUploadSize = value;
            }
        }

        /// <summary>
        /// Largest accepted file length. With the default 31457280, a 31457281-byte file fails
        /// ValidateFileSize and is marked unsupported.
        /// </summary>
        public int MaxFileSize
        {
            get
            {
                return m_maxFileSize;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "MaxFileSize must be positive.");
                }
                m_maxFileSize = value;
            }
        }

        /// <summary>
        /// Target that UploadChunk uses on its branch for a chunk without a file; it returns
        /// DefaultBaseUri.
        /// </summary>
        protected virtual Uri SpeedTestUri
        {
            get
            {
                return DefaultBaseUri;
            }
        }

        /// <summary>
        /// Accepts 0 through 1 inclusive; anything outside throws ArgumentOutOfRangeException.
        /// </summary>
        public double SpeedTestSizePercentage
        {
            get
            {
                return m_speedTestSizePercentage;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 0 || value > 1)
                {
                    throw new ArgumentOutOfRangeException("value", "SpeedTestSizePercentage must be between 0 and 1.");
                }
                m_speedTestSizePercentage = value;
            }
        }

        public int SpeedTestMinimumSize
        {
            get
            {
                return m_speedTestMinimumSize;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "SpeedTestMinimumSize must be positive.");
                }
                m_speedTestMinimumSize = value;
            }
        }

        public int SpeedTestMaximumSize
        {
            get
            {
                return m_speedTestMaximumSize;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "SpeedTestMaximumSize must be positive.");
                }
                m_speedTestMaximumSize = value;
            }
        }

        /// <summary>
        /// When false, the worker waits DEFAULT_PROGRESSFREQ between passes, TransferRate is no
        /// longer updated, and ReportProgress adds no estimated bytes to chunks in flight.
        /// </summary>
        public bool IsApproximatingProgress
        {
            get
            {
                return m_approximateProgress;
            }
            set
            {
                CheckIfCanChangeSetting();
                m_approximateProgress = value;
            }
        }

        /// <summary>
        /// Milliseconds between worker passes when approximating. ReportProgress also uses it as
        /// the time span that turns TransferRate into bytes per pass.
        /// </summary>
        public int ProgressReportingFrequency
        {
            get
            {
                return m_progressReportingFrequency;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 1 || value > 1000)
                {
                    throw new ArgumentOutOfRangeException("value", "ProgressReportingFrequency must be between 1 and 1000.");
                }
                m_progressReportingFrequency = value;
            }
        }

        /// <summary>
        /// Accepts 0 and above. A value of 0 turns every per-pass estimate into zero bytes.
        /// </summary>
        public double ProgressReportingMultiplier
        {
            get
            {
                return m_progressReportingMultiplier;
            }
            set
            {
                CheckIfCanChangeSetting();
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value", "ProgressReportingMultiplier must be positive.");
                }
                m_progressReportingMultiplier = value;
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy; Perform clears it and fills it again.
        /// </summary>
        public List<FileWrapper> Files
        {
            get
            {
                return m_files;
            }
        }

        public List<FileChunk> UploadData
        {
            get
            {
                return m_uploadData;
            }
        }

        public long TotalBytes
        {
            get
            {
                return m_totalBytes;
            }
        }

        protected Stack<FileChunk> ChunkStack
        {
            get
            {
                return m_chunkStack;
            }
        }

        protected Queue<FileWrapper> FileQueue
        {
            get
            {
                return m_fileQueue;
            }
        }

        /// <summary>
        /// True while counted requests are in flight or chunks or files wait to start, and no
        /// cancel is in progress.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                return !IsCancelling && (UploadingCount > 0 || ChunkStack.Count > 0 || FileQueue.Count > 0);
            }
        }

        public bool IsUploading
        {
            get
            {
                return m_uploading;
            }
            protected set
            {
                m_uploading = value;
            }
        }

        public bool IsCancelling
        {
            get
            {
                lock (m_syncLock)
                {
                    return m_cancelling;
                }
            }
            protected set
            {
                m_cancelling = value;
            }
        }


        public long TotalBytesUploaded
        {
            get
            {
                lock (m_syncLock)
                {
                    return m_totalBytesUploaded;
                }
            }
            protected set
            {
                m_totalBytesUploaded = value;
            }
        }

        public long TotalUploadDuration
        {
            get
            {
                lock (m_syncLock)
                {
                    return m_totalUploadDuration;
                }
            }
            protected set
            {
                m_totalUploadDuration = value;
            }
        }



        public double TransferRate
        {
            get
            {
                lock (m_syncLock)
                {
                    return m_transferRate;
                }
            }
            protected set
            {
                m_transferRate = value;
            }
        }
        
        /// <summary>
        /// The setter is public. The request and completion methods of this class change the count
        /// with += and -= only while a worker pass or a completion handler holds m_syncLock.
        /// </summary>
        public int UploadingCount
        {
            get
            {
                lock (m_syncLock)
                {
                    return m_uploadingCount;
                }
            }
            set
            {
                m_uploadingCount = value;
            }
        }
        #endregion
        //------------------------------------------------------------------------
        #region constructor
        public UploadUtility()
            : this(DEFAULT_MAXUPLOADCOUNT, DEFAULT_MAXUPLOADSIZE, DEFAULT_MAXFILESIZE)
        {
        }

        /// <summary>
        /// Uses the default limits and speed test sizes and takes only the three progress settings.
        /// </summary>
        public UploadUtility(bool approximateProgress, int progressReportingFrequency, double progressReportingMultiplier)
            : this(DEFAULT_MAXUPLOADCOUNT, DEFAULT_MAXUPLOADSIZE, DEFAULT_MAXFILESIZE, DEFAULT_SPEEDTESTSIZE, DEFAULT_SPEEDTESTMIN, DEFAULT_SPEEDTESTMAX, approximateProgress, progressReportingFrequency, progressReportingMultiplier)
        {
        }

        /// <summary>
        /// Uses the default limits and progress settings and takes only the speed test settings.
        /// </summary>
        public UploadUtility(double speedTestSizePercentage, int speedTestMinimumSize, int speedTestMaximumSize)
            : this(DEFAULT_MAXUPLOADCOUNT, DEFAULT_MAXUPLOADSIZE, DEFAULT_MAXFILESIZE, speedTestSizePercentage, speedTestMinimumSize, speedTestMaximumSize, DEFAULT_PROGRESSAPPROX, DEFAULT_PROGRESSFREQ, DEFAULT_PROGRESSMUL)
        {
        }

        /// <summary>
        /// Takes the three size limits and uses defaults for the rest.
        /// </summary>
        public UploadUtility(int maxUploadCount, int maxUploadSize, int maxFileSize)
            : this(maxUploadCount, maxUploadSize, maxFileSize, DEFAULT_SPEEDTESTSIZE, DEFAULT_SPEEDTESTMIN, DEFAULT_SPEEDTESTMAX, DEFAULT_PROGRESSAPPROX, DEFAULT_PROGRESSFREQ, DEFAULT_PROGRESSMUL)
        {
        }

        /// <summary>
        /// Creates the collections first and then assigns each setting through its property. The
        /// range checks therefore apply, and an out-of-range argument throws
        /// ArgumentOutOfRangeException. The upload check passes because IsUploading is still false.
        /// </summary>
        public UploadUtility(int maxUploadCount, int maxUploadSize, int maxFileSize, double speedTestSizePercentage, int speedTestMinimumSize, int speedTestMaximumSize, bool approximateProgress, int progressReportingFrequency, double progressReportingMultiplier)
        {
            m_files = new List<FileWrapper>();
            m_fileQueue = new Queue<FileWrapper>();
            m_chunkStack = new Stack<FileChunk>();
            m_uploadData = new List<FileChunk>();
            m_chunkProgress = new List<ChunkProgress>();
            MaxUploadCount = maxUploadCount;
            MaxUploadSize = maxUploadSize;
            MaxFileSize = maxFileSize;
            SpeedTestSizePercentage = speedTestSizePercentage;
            SpeedTestMinimumSize = speedTestMinimumSize;
            SpeedTestMaximumSize = speedTestMaximumSize;
            IsApproximatingProgress = approximateProgress;
            ProgressReportingFrequency = progressReportingFrequency;
            ProgressReportingMultiplier = progressReportingMultiplier;
        }
        #endregion
        //------------------------------------------------------------------------
        #region event publishers
        public event UploadProgressChangedHandler UploadProgressChanged;

        /// <summary>
        /// Raises the event on the calling thread. When called from ReportProgress, that happens
        /// with m_syncLock held.
        /// </summary>
        private void OnUploadProgressChanged(UploadProgressEventArgs e)
        {
            if (UploadProgressChanged != null)
            {
                UploadProgressChanged(this, e);
            }
        }


        public event UploadFileHandler UploadFileStarted;

        private void OnUploadFileStarted(FileWrapper file)
        {
            if (UploadFileStarted != null)
            {
                UploadFileStarted(this, new UploadFileEventArgs(file));
            }
        }


        public event UploadFileHandler UploadFileCompleted;

        private void OnUploadFileCompleted(FileWrapper file)
        {
            if (UploadFileCompleted != null)
            {
                UploadFileCompleted(this, new UploadFileEventArgs(file));
            }
        }

        public event UploadCompletedHandler UploadCompleted;

        /// <summary>
        /// Passes null event arguments. InitiateUpload calls it on the caller's thread when there
        /// is nothing to upload; otherwise the worker calls it with m_syncLock held.
        /// </summary>
        private void OnUploadCompleted()
        {
            if (UploadCompleted != null)
            {
                UploadCompleted(this, null);
            }
        }


        public event UploadCancelingHandler UploadCanceling;

        /// <summary>
        /// Raised on the thread that called Cancel, before the worker has done any cleanup.
        /// </summary>
        private void OnUploadCanceling()
        {
            if (UploadCanceling != null)
            {
                UploadCanceling(this, null);
            }
        }



        public event UploadCanceledHandler UploadCanceled;

        /// <summary>
        /// Raised by the worker, with m_syncLock held, once IsCancelingComplete reports true.
        /// </summary>
        private void OnUploadCanceled()
        {
            if (UploadCanceled != null)
            {
                UploadCanceled(this, null);
            }
        }


        public event UploadErrorHandler UploadFailed;

        /// <summary>
        /// The chunk is null for file-level failures such as validation, initiate, finalize, cancel
        /// and queue errors.
        /// </summary>
        private void OnUploadError(string error, FileWrapper file, FileChunk chunk)
        {
            if (UploadFailed != null)
            {
                UploadFailed(this, new UploadErrorEventArgs(error, file, chunk));
            }
        }
        #endregion
        //------------------------------------------------------------------------
        #region interface methods
        public void Perform(IEnumerable<FileInfo> files, Uri initiateUri, string initiateFormatString, Uri uploadUri, string uploadFormatString, Uri finalizeUri, string finalizeFormatString, Uri cancelUri, string cancelFormatString, Uri queueUri, string queueFormatString)
        {
            // If a run is already in progress, the call returns without changing anything.
            lock (m_syncLock)
            {
                if (IsUploading)
                {
                    return;
                }
            }
            // Clears files, chunks, queues and the in-flight count left from any earlier run. The
            // URIs cleared there are assigned again just below.
            ResetTracking();
            m_initiateUri = initiateUri;
            m_initiateUriFormatString = initiateFormatString;
            m_uploadUri = uploadUri;
            m_uploadUriFormatString = uploadFormatString;
            m_finalizeUri = finalizeUri;
            m_finalizeUriFormatString = finalizeFormatString;
            m_cancelUri = cancelUri;
            m_cancelUriFormatString = cancelFormatString;
            m_queueUri = queueUri;
            m_queueUriFormatString = queueFormatString;
            //--- prepare Files and UploadData
            foreach (FileInfo file in files)
            {
                // CreateFileWrapper is virtual, so a subclass can supply its own wrapper type.
                m_files.Add(CreateFileWrapper(file));
            }

            foreach (FileWrapper file in Files)
            {
                // make sure file size is valid, add to Errors if not
                try
                {
                    // ValidateFile is virtual; by default it applies the size limits in
                    // ValidateFileSize.
                    ValidateFile(file);
                }
                catch (Exception error)
                {
                    // A rejected file stays in Files for reporting but is neither queued nor
                    // chunked. UploadFailed is raised for it on the caller's thread.
                    file.ErrorMessages.Add(error.Message);
                    file.IsUnsupported = true;
                    OnUploadError(error.Message, file, null);
                    continue;
                }
                // Files are queued in the order given, and the worker initiates them in that
                // order.
                FileQueue.Enqueue(file);
                // Chunks are built with MaxUploadSize as the limit. They are then added to the
                // progress list and to UploadData in the same order.
                FileChunk.CreateChunks(file, MaxUploadSize);
                foreach (FileChunk chunk in file.Chunks)
                {
                    m_chunkProgress.Add(new ChunkProgress(chunk));
                    UploadData.Add(chunk);
                }
            }
            //--- calculate total file size
            m_totalBytes = CalculateTotalBytes();
        }

        public void InitiateUpload()
        {
            // Setting IsUploading inside the lock makes a second call return early. From this
            // point on, setting changes throw.
            lock (m_syncLock)
            {
                if (IsUploading)
                {
                    return;
                }
                IsUploading = true;
            }
            // if no data to upload, we're done already; stop now
            if (UploadData.Count == 0)
            {
                // When every file was rejected or none was given, UploadCompleted is raised
                // synchronously and no thread is started.
                IsUploading = false;
                OnUploadCompleted();
                return;
            }
            // Returns at once; the rest runs on the new thread.
            UploadFilesAsync();
        }

        public void Cancel()
        {
            // This sets a flag and tells listeners. The worker loop notices the flag on its next
            // pass and does the cleanup there.
            IsCancelling = true;
            // Listeners run on the caller's thread before any DELETE request is sent.
            OnUploadCanceling();
        }
        #endregion
        //------------------------------------------------------------------------
        #region internal methods
        protected virtual void UploadChunk(FileChunk chunk)
        {
            // An overridable hook that binds the chunk completion handler. The
            // InitiateUpload(FileWrapper) hook below does the same for initiate replies.
            UploadChunk(chunk, UploadChunk_UploadCompleted);
        }

        protected virtual void InitiateUpload(FileWrapper file)
        {
            InitiateUpload(file, InitiateFileUpload_Completed);
        }

        protected virtual FileWrapper CreateFileWrapper(FileInfo file)
        {
            return new FileWrapper(file);
        }

        protected virtual void ValidateFile(FileWrapper file)
        {
            ValidateFileSize(file);
        }
        #endregion
        //------------------------------------------------------------------------
        #region private methods
        private void UploadFilesAsync()
        {
            // Creates a foreground thread, so the process stays alive until the loop ends by
            // completion or cancel.
            Thread uploadThread = new Thread(UploadFiles);
            uploadThread.Start();
        }

        private void UploadFiles()
        {
            // Pass interval in milliseconds: the configured frequency when approximating,
            // otherwise 20.
            int progressReportFrequency = IsApproximatingProgress ? ProgressReportingFrequency : DEFAULT_PROGRESSFREQ;
            // perform typical uploading
            DateTime reportTime = DateTime.UtcNow;
            // Main scheduling loop, run on the worker thread. Each pass does three things while
            // holding m_syncLock: it handles a cancel, detects completion, or starts at most one
            // new request. It then reports progress and waits with m_syncLock released.
            while (true)
            {
                // Nothing in this class calls Monitor.Pulse, so each wait below ends only when its
                // timeout runs out.
                lock (m_syncLock)
                {
                    // begin cancelling if requested
                    if (IsCancelling)
                    {
                        // perform cleaning up on Cancel
                        while (ChunkStack.Count > 0)
                        {
                            // Each chunk still waiting to start leads to a DELETE for its file.
                            // CancelUpload itself skips files that are already cancelling,
                            // finished or not initiated. Files still in FileQueue are never
                            // initiated, so no request is sent for them.
                            FileChunk pendingChunk = ChunkStack.Pop();
                            FileWrapper pendingFile = pendingChunk.File;
                            if (!pendingFile.IsUploadCanceling)
                            {
                                CancelUpload(pendingFile, CancelUpload_Completed);
                            }
                        }
                        // finish Cancel routine if no more data has to be cleaned up
                        if (IsCancelingComplete())
                        {
                            // IsCancelingComplete waits for a cancel or queue reply on every
                            // initiated file; with no cancel URI it is true at once.
                            IsUploading = false;
                            OnUploadCanceled();
                            break;
                        }
                        // wait until more data can be cleaned up
                        Monitor.Wait(m_syncLock, 500);
                        // Monitor.Wait releases the lock, so reply handlers can run. A chunk reply
                        // still in flight may push a next chunk, and the next pass pops it.
                        continue;
                    }
                    // wrap up if uploading is complete
                    if (UploadingCount == 0 && ChunkStack.Count == 0 && FileQueue.Count == 0)
                    {
                        // Reached when no counted request is in flight and nothing waits to start;
                        // cancel and queue requests may still be outstanding here. Listeners of
                        // UploadCompleted run on the worker thread with m_syncLock held.
                        IsUploading = false;
                        OnUploadCompleted();
                        break;
                    }
                    // upload more chunks/files if possible and necessary
                    FileChunk chunk = null;
                    FileWrapper file = null;
                    // Chunks are taken before new files, so a file already started goes ahead of
                    // new ones. Items whose file has error messages are discarded and the search
                    // goes on. At most one new request is started per pass.
                    while (UploadingCount < MaxUploadCount && (ChunkStack.Count > 0 || FileQueue.Count > 0))
                    {
                        if (ChunkStack.Count > 0)
                        {
                            chunk = ChunkStack.Pop();
                            // exclude chunks with errors; might have been added before
                            // an error stopped that file
                            if (chunk.File.ErrorMessages.Count == 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            file = FileQueue.Dequeue();
                            if (file.ErrorMessages.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                    // start uploading new data after reporting to listeners
                    if (chunk != null)
                    {
                        // Sent while holding m_syncLock. UploadChunk raises UploadingCount before
                        // the request begins, so the next pass sees the slot as taken.
                        UploadChunk(chunk);
                    }
                    else if (file != null)
                    {
                        // UploadFileStarted is raised before the initiate request is sent.
                        OnUploadFileStarted(file);
                        InitiateUpload(file);
                    }
                    // publish progress updates
                    TimeSpan progressCheck = DateTime.UtcNow - reportTime;
                    // About every two seconds, an approximate report adds estimated bytes to
                    // chunks in flight; it returns early when nothing is in flight.
                    if (progressCheck.TotalSeconds > 2)
                    {
                        reportTime = DateTime.UtcNow;
                        ReportProgress(true);
                    }
                    // wait until more chunks can start being uploaded
                    Monitor.Wait(m_syncLock, progressReportFrequency);
                }
            }
        }

        private void InitiateUpload(FileWrapper file, EventHandler<ServiceCallCompletedEventArgs> completedDelegate)
        {
            // Files that are already cancelling, cancelled or completed get no new initiate
            // request.
            if (file.IsUploadCanceling || file.IsUploadCanceled || file.IsUploadCompleted)
            {
                return;
            }
            // Marked before sending, because CancelUpload only acts on initiated files.
            file.IsUploadInitiated = true;
            Uri uri = null;
            if (file != null)
            {
                string uriFormatString = m_initiateUriFormatString;
                // Fills BaseUri, the URL-encoded file name, the file length, MaxUploadSize as
                // blockSize, and resultFormat=json. For example, the template
                // {BaseUri}/init?name={fileName}&size={fileSize} with base api/upload and a
                // 1000-byte file named "a b.txt" becomes api/upload/init?name=a+b.txt&size=1000.
                uriFormatString = ReplaceUriVariable(uriFormatString, "BaseUri", m_initiateUri.OriginalString); 
                uriFormatString = ReplaceUriVariable(uriFormatString, "fileName", HttpUtility.UrlEncode(file.File.Name));
                uriFormatString = ReplaceUriVariable(uriFormatString, "fileSize", file.File.Length);
                uriFormatString = ReplaceUriVariable(uriFormatString, "blockSize", MaxUploadSize);
                uriFormatString = ReplaceUriVariable(uriFormatString, "resultFormat", "json"); 
                // Whether the result is absolute or relative follows the configured base URI, not
                // the content of the filled string.
                uri = new Uri(uriFormatString, m_initiateUri.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
            }
            RestfulServiceWrapper service = new RestfulServiceWrapper();
            service.ServiceCallCompleted += completedDelegate;
            // Counted before the request starts, and InitiateFileUpload_Completed takes it off
            // again. The file is the state that the handler reads back.
            UploadingCount +=1;
            service.BeginServiceCall(uri, HttpVerbTypes.PUT, null, MessageFormat.JSON, file);
        }

        private void UploadChunk(FileChunk chunk, EventHandler<ServiceCallCompletedEventArgs> completedDelegate)
        {
            if (chunk.File.IsUploadCanceling || chunk.File.IsUploadCanceled || chunk.File.IsUploadCompleted)
            {
                return;
            }
            byte[] data = null;
            try
            {
                // Reading the chunk's bytes can fail. The error text, which prefers the inner
                // exception's message, is stored on the chunk and the file, reported, and the file
                // is cancelled; UploadingCount is not touched.
                data = chunk.GetData();
            }
            catch (Exception error)
            {
                string strError = string.Format("Error uploading chunk {0:n0} of {1:n0} > ", chunk.ChunkNumber, chunk.File.Chunks.Count);
                if(error.InnerException != null)
                    strError += error.InnerException.Message;
                else if(error.Message != null)
                    strError += error.Message;
                chunk.UploadError = strError;
                chunk.File.ErrorMessages.Add(strError);
                OnUploadError(strError, chunk.File, chunk);
                CancelUpload(chunk.File, CancelUpload_Completed);
                return;
            }
            Uri uri = null;
            if (chunk.File == null)
            {
                uri = SpeedTestUri;
            }
            else
            {
                string uriFormatString = m_uploadUriFormatString;
                uriFormatString = ReplaceUriVariable(uriFormatString, "BaseUri", m_uploadUri.OriginalString);
                uriFormatString = ReplaceUriVariable(uriFormatString, "requestID", chunk.File.Key);
                // Blocks are sent zero-based, so chunk 1 goes out as numberFileBlock=0.
                uriFormatString = ReplaceUriVariable(uriFormatString, "numberFileBlock", (chunk.ChunkNumber - 1)); 
                // This numbering of blocks requested by WebService.UploadController. Chunks enumerate from 1 
                uriFormatString = ReplaceUriVariable(uriFormatString, "previousCRC", chunk.File.PrevCRC);
                uriFormatString = ReplaceUriVariable(uriFormatString, "dataLen", chunk.DataLength);
                uriFormatString = ReplaceUriVariable(uriFormatString, "resultFormat", "json"); 
                
                // Checking whether service request custom paramater
                foreach (KeyValuePair<string,string> pParam in chunk.File.Parameters) {
                    // Custom parameters are applied after the built-in names. A parameter that
                    // shares a built-in name therefore finds its placeholder already replaced and
                    // has no effect.
                    uriFormatString = ReplaceUriVariable(uriFormatString, pParam.Key, HttpUtility.UrlEncode(pParam.Value));
                }

                uri = new Uri(uriFormatString, m_uploadUri.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
            }
            RestfulServiceWrapper service = new RestfulServiceWrapper();
            service.ServiceCallCompleted += completedDelegate;
            UploadingCount+=1;
            // Paired with EndUpload, which UploadChunk_UploadCompleted calls before it reads
            // TransferTime.
            chunk.StartUpload();
            // The body is a new MemoryStream over the chunk's bytes, and the chunk is the state
            // handed back to the handler.
            service.BeginServiceCall(uri, HttpVerbTypes.PUT, new MemoryStream(data), MessageFormat.JSON, chunk);
        }

        private void FinalizeUpload(FileWrapper file, EventHandler<ServiceCallCompletedEventArgs> completedDelegate)
        {
            if (file.IsUploadCanceling || file.IsUploadCanceled || file.IsUploadCompleted)
            {
                return;
            }
            // verify all blocks uploaded
            foreach (FileChunk chunk in file.Chunks)
            {
                // A single chunk not marked successful turns the finalize into a cancel.
                if (!chunk.IsUploadSuccessful)
                {
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }
            }
            // send finalize (or cancel if verification fails)
            {
                Uri uri = null;
                if (file != null)
                {
                    string uriFormatString = m_finalizeUriFormatString; 
                    uriFormatString = ReplaceUriVariable(uriFormatString, "BaseUri", m_finalizeUri.OriginalString);
                    uriFormatString = ReplaceUriVariable(uriFormatString, "requestID", file.Key); 
                    // fullCRC sends the file's CurrCRC, which the last chunk reply has already
                    // matched.
                    uriFormatString = ReplaceUriVariable(uriFormatString, "fullCRC", file.CurrCRC); 
                    uriFormatString = ReplaceUriVariable(uriFormatString, "resultFormat", "json");
                    uri = new Uri(uriFormatString, m_finalizeUri.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
                }
                {
                    RestfulServiceWrapper service = new RestfulServiceWrapper();
                    service.ServiceCallCompleted += completedDelegate;
                    // Counted like chunk requests. It is sent from UploadChunk_UploadCompleted
                    // while m_syncLock is held.
                    UploadingCount+=1;
                    service.BeginServiceCall(uri, HttpVerbTypes.PUT, null, MessageFormat.JSON, file);
                }
            }
        }

        private void CancelUpload(FileWrapper file, EventHandler<ServiceCallCompletedEventArgs> completedDelegate)
        {
            // IsUploadCanceling, set just below, makes every later call return here, so each file
            // gets at most one DELETE. A file never initiated gets no DELETE, so rejected files
            // and files still queued send nothing.
            if (file.IsUploadCanceling || file.IsUploadCanceled || file.IsUploadCompleted || !file.IsUploadInitiated || file.Key == long.MaxValue)
            {
                return;
            }
            file.IsUploadCanceling = true;
            Uri uri = null;
            if (file != null)
            {
                string uriFormatString = m_cancelUriFormatString; 
                uriFormatString = ReplaceUriVariable(uriFormatString, "BaseUri", m_cancelUri.OriginalString);
                uriFormatString = ReplaceUriVariable(uriFormatString, "requestID", file.Key); 
                uriFormatString = ReplaceUriVariable(uriFormatString, "resultFormat", "json");
                uri = new Uri(uriFormatString, m_cancelUri.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
            }
            RestfulServiceWrapper service = new RestfulServiceWrapper();
            service.ServiceCallCompleted += completedDelegate;
            // Not counted in UploadingCount. CancelUpload_Completed marks the file cancelled, and
            // IsCancelingComplete waits for that mark.
            service.BeginServiceCall(uri, HttpVerbTypes.DELETE, null, MessageFormat.JSON, file);
        }

        private void PublishUpload(FileWrapper file, EventHandler<ServiceCallCompletedEventArgs> completedDelegate)
        {
            // Only files whose finalize reply was accepted reach the queue step.
            if (!file.IsUploadCompleted)
            {
                return;
            }
            Uri uri = null;
            if (file != null)
            {
                string uriFormatString = m_queueUriFormatString;

                uriFormatString = ReplaceUriVariable(uriFormatString, "BaseUri", m_queueUri.OriginalString);
                // This step names the key placeholder webRequestId, not requestID.
                uriFormatString = ReplaceUriVariable(uriFormatString, "webRequestId", file.Key);
                uriFormatString = ReplaceUriVariable(uriFormatString, "resultFormat", "json");

                uri = new Uri(uriFormatString, m_queueUri.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
            }
            RestfulServiceWrapper service = new RestfulServiceWrapper();
            service.ServiceCallCompleted += completedDelegate;
            // Not counted in UploadingCount, so a run can raise UploadCompleted before this reply
            // arrives. PublishUpload_Completed then sets IsUploadPublished.
            service.BeginServiceCall(uri, HttpVerbTypes.PUT, null, MessageFormat.JSON, file);
        }

        private void InitiateFileUpload_Completed(object sender, ServiceCallCompletedEventArgs eventArg)
        {
            // The state is the FileWrapper that InitiateUpload passed in.
            FileWrapper file = (FileWrapper)eventArg.State;
            lock (m_syncLock)
            {
                // Decremented first, so the slot is freed whatever the outcome.
                UploadingCount -= 1;

                RESTResult ret = null;
                bool isError = false;
                string errorMessage = string.Empty;
                if (eventArg.Error != null)
                {
                    isError = true;
                    errorMessage = string.Format("Could not initialize this upload.{0}Error:{1}{0}{2}{0}{3}", Environment.NewLine,
                                                                    eventArg.Error.Message, m_initiateUri.OriginalString, eventArg.Error.StackTrace);
                }
                else
                {
                    // Is WebService.UploadController return as exception ?
                    try
                    {
                        // A reply that fails to deserialize, or whose Result or Data is null,
                        // lands in the catch and is reported as an unexpected answer.
                        ret = Serialization.DeserializeFromJson<RESTResult>(eventArg.Result);
                        if (!ret.Result.Success)
                        {
                            isError = true;
                            // When Success is false, the message body is shown only if its type is
                            // System.String.
                            if (ret.Result.Data.MessageBodyType != "System.String")
                            {
                                errorMessage = string.Format("Could not initialize this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                            }
                            else
                            {
                                errorMessage = string.Format("Could not initialize this upload.{0}Error:{1}", Environment.NewLine, ret.Result.Data.MessageBody);
                            }
                        }
                    }
                    catch {
                        isError = true;
                        errorMessage = string.Format("Could not initialize this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                    }
                }
                // bail if upload initiation fails
                if (isError)
                {
                    // The added message makes the worker discard this file's chunks, and the file
                    // is then cancelled on the server.
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }

                // Parse result
                if (ret.Result.Data.MessageBodyType != "System.Int64")
                {
                    // A successful reply must carry an Int64 body; any other type is treated as a
                    // failure.
                    errorMessage = string.Format("Could not initialize this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }
                // For example, a body of "42" with type System.Int64 sets Key to 42, which later
                // requests use as requestID, and pushes the first chunk for the worker to send.
                Int64 requestId = 0;
                if (!Int64.TryParse(ret.Result.Data.MessageBody, out requestId))
                {
                    errorMessage = string.Format("Could not initialize this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }

                // Save fileKey
                file.Key = requestId;

                // continue uploading more chunks
                ChunkStack.Push(file.Chunks[0]);
            }
        }

        private void UploadChunk_UploadCompleted(object sender, ServiceCallCompletedEventArgs eventArg)
        {
            FileChunk chunk = (FileChunk)eventArg.State;
            // Called before the lock is taken; TransferTime is read after it.
            chunk.EndUpload();
            lock (m_syncLock)
            {
                // record upload performance
                TotalBytesUploaded += chunk.DataLength;
                // The totals grow for every finished chunk request, failed ones included, before
                // the reply is checked.
                TotalUploadDuration += chunk.TransferTime;
                UploadingCount-=1;
                UpdateTransferRate();
                // A full report runs on every chunk reply and sets completed chunks to their whole
                // length.
                ReportProgress(false);
                RESTResult ret = null;
                bool isError = false;
                string errorMessage = string.Empty;
                if (eventArg.Error != null)
                {
                    isError = true;
                    errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}{2}{2}{4}{2}{2}{5}", chunk.ChunkNumber, chunk.File.Chunks.Count,
                                                                Environment.NewLine, eventArg.Error.Message, m_initiateUri.OriginalString, eventArg.Error.StackTrace);
                }
                else
                {
                    // Is WebService.UploadController return as exception ?
                    try
                    {
                        ret = Serialization.DeserializeFromJson<RESTResult>(eventArg.Result);
                        if (!ret.Result.Success)
                        {
                            isError = true;
                            if (ret.Result.Data.MessageBodyType != "System.String")
                            {
                                errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}", chunk.ChunkNumber, chunk.File.Chunks.Count, Environment.NewLine, "Unexpected answer from WebService.UploadController");
                            }
                            else
                            {
                                errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}", chunk.ChunkNumber, chunk.File.Chunks.Count, Environment.NewLine, ret.Result.Data.MessageBody);
                            }
                        }
                    }
                    catch {
                        isError = true;
                        errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}", chunk.ChunkNumber, chunk.File.Chunks.Count, Environment.NewLine, "Unexpected answer from WebService.UploadController");
                    }
                }
                // cancel upload if unsuccessful
                if (isError)
                {
                    chunk.UploadError = errorMessage;
                    chunk.File.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, chunk.File, chunk);
                    CancelUpload(chunk.File, CancelUpload_Completed);
                    return;
                }

                // Parse resuult
                if (ret.Result.Data.MessageBodyType != "System.UInt32")
                {
                    // A successful chunk reply must hold a UInt32 CRC in its body.
                    errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}", chunk.ChunkNumber, chunk.File.Chunks.Count, Environment.NewLine, "unexpected format returned.");
                    chunk.UploadError = errorMessage;
                    chunk.File.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, chunk.File, chunk);
                    CancelUpload(chunk.File, CancelUpload_Completed);
                    return;
                }
                UInt32 currCRC=0;
                if (!UInt32.TryParse(ret.Result.Data.MessageBody, out currCRC))
                {
                    errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}", chunk.ChunkNumber, chunk.File.Chunks.Count, Environment.NewLine, "unexpected format returned.");
                    chunk.UploadError = errorMessage;
                    chunk.File.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, chunk.File, chunk);
                    CancelUpload(chunk.File, CancelUpload_Completed);
                    return;
                }
                // The returned CRC must equal the file's CurrCRC. A mismatch cancels the whole
                // file; the chunk is not sent again.
                if(chunk.File.CurrCRC != currCRC) 
                {
                    errorMessage = string.Format("Could not upload chunk {0:n0} of {1:n0}.{2}{2}Error:{3}", chunk.ChunkNumber, chunk.File.Chunks.Count, Environment.NewLine, "checking integrity fail.");
                    chunk.UploadError = errorMessage;
                    chunk.File.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, chunk.File, chunk);
                    CancelUpload(chunk.File, CancelUpload_Completed);
                    return;
                }


                // continue uploading more chunks; or finalize; or we're done
                if (chunk.NextChunk != null)
                {
                    // Pushing only the next chunk keeps each file's chunks in order, one at a
                    // time.
                    ChunkStack.Push(chunk.NextChunk);
                }
                else
                {
                    // After the last chunk, finalize is sent while m_syncLock is still held.
                    FinalizeUpload(chunk.File, FinalizeUpload_Completed);
                }
            }
        }

        private void FinalizeUpload_Completed(object sender, ServiceCallCompletedEventArgs eventArg)
        {
            FileWrapper file = (FileWrapper)eventArg.State;
            lock (m_syncLock)
            {
                // Frees the slot counted in FinalizeUpload.
                UploadingCount -= 1;
                // check for errors
                RESTResult ret = null;
                bool isError = false;
                string errorMessage = string.Empty;
                if (eventArg.Error != null)
                {
                    isError = true;
                    errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}{0}{2}{0}{3}", Environment.NewLine,
                                                                    eventArg.Error.Message, m_initiateUri.OriginalString, eventArg.Error.StackTrace);
                }
                else
                {
                    // Is WebService.UploadController return as exception ?
                    try
                    {
                        ret = Serialization.DeserializeFromJson<RESTResult>(eventArg.Result);
                        if (!ret.Result.Success)
                        {
                            isError = true;
                            if (ret.Result.Data.MessageBodyType != "System.String")
                            {
                                errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                            }
                            else
                            {
                                errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}", Environment.NewLine, ret.Result.Data.MessageBody);
                            }
                        }
                    }
                    catch
                    {
                        isError = true;
                        errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                    }
                }
                // bail if response fails
                if (isError)
                {
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }

                // Parse resuult
                if (ret.Result.Data.MessageBodyType != "System.Int64")
                {
                    errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }
                Int64 requestId = 0;
                if (!Int64.TryParse(ret.Result.Data.MessageBody, out requestId))
                {
                    errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                }
                // The echoed Int64 must equal the Key from the initiate step. For example, Key 42
                // with a reply of 41 cancels the file.
                if(file.Key != requestId) {
                    errorMessage = string.Format("Could not finalize this upload.{0}Error:{1}", Environment.NewLine, "Returned requestID do not correspond generated on Initialize step.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    CancelUpload(file, CancelUpload_Completed);
                    return;
                    
                }

                // update tracking
                file.IsUploadCompleted = true;
                // Raised with m_syncLock held, after IsUploadCompleted is set; the queue step
                // starts right after.
                OnUploadFileCompleted(file);
                PublishUpload(file, PublishUpload_Completed);
            }
        }

        private void CancelUpload_Completed(object sender, ServiceCallCompletedEventArgs eventArg)
        {
            FileWrapper file = (FileWrapper)eventArg.State;
            lock (m_syncLock)
            {
                // Marked cancelled before the reply is checked, so IsCancelingComplete counts the
                // file as settled even when the DELETE failed.
                file.IsUploadCanceled = true;
                // check for errors
                RESTResult ret = null;
                bool isError = false;
                string errorMessage = string.Empty;
                if (eventArg.Error != null)
                {
                    isError = true;
                    errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}{0}{2}{0}{3}", Environment.NewLine,
                                                                    eventArg.Error.Message, m_initiateUri.OriginalString, eventArg.Error.StackTrace);
                }
                else
                {
                    // Is WebService.UploadController return as exception ?
                    try
                    {
                        ret = Serialization.DeserializeFromJson<RESTResult>(eventArg.Result);
                        if (!ret.Result.Success)
                        {
                            isError = true;
                            if (ret.Result.Data.MessageBodyType != "System.String")
                            {
                                errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                            }
                            else
                            {
                                errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}", Environment.NewLine, ret.Result.Data.MessageBody);
                            }
                        }
                    }
                    catch
                    {
                        isError = true;
                        errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                    }
                }
                // bail if response fails
                if (isError)
                {
                    // Errors here are only reported; no further request follows. No count is
                    // released because cancel requests were never counted.
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;
                }

                // Parse resuult
                if (ret.Result.Data.MessageBodyType != "System.Int64")
                {
                    errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;
                }
                Int64 requestId = 0;
                if (!Int64.TryParse(ret.Result.Data.MessageBody, out requestId))
                {
                    errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;
                }
                // A mismatched key is only reported; the file stays marked cancelled.
                if (file.Key != requestId)
                {
                    errorMessage = string.Format("Could not cancel this upload.{0}Error:{1}", Environment.NewLine, "Returned requestID do not correspond generated on Initialize step.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;

                }
            }
        }

        private void PublishUpload_Completed(object sender, ServiceCallCompletedEventArgs eventArg)
        {
            FileWrapper file = (FileWrapper)eventArg.State;
            lock (m_syncLock)
            {
                // Set before the reply is checked, so a failed queue call still counts as settled
                // for IsCancelingComplete.
                file.IsUploadPublished = true;
                // check for errors
                RESTResult ret = null;
                bool isError = false;
                string errorMessage = string.Empty;
                if (eventArg.Error != null)
                {
                    isError = true;
                    errorMessage = string.Format("Could not initiate publishing process for this upload.{0}Error:{1}{0}{2}{0}{3}", Environment.NewLine,
                                                                    eventArg.Error.Message, m_initiateUri.OriginalString, eventArg.Error.StackTrace);
                }
                else
                {
                    // Is WebService.UploadController return as exception ?
                    try
                    {
                        ret = Serialization.DeserializeFromJson<RESTResult>(eventArg.Result);
                        if (!ret.Result.Success)
                        {
                            isError = true;
                            if(ret.Result.Data.MessageBodyType!="System.String")
                            {
                                errorMessage = string.Format("Could not initiate publishing process for this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                            }
                            else
                            {
                                errorMessage = string.Format("Could not initiate publishing process for this upload.{0}Error:{1}", Environment.NewLine, ret.Result.Data.MessageBody);
                            }
                        }
                    }
                    catch
                    {
                        isError = true;
                        errorMessage = string.Format("Could not initiate publishing process for this upload.{0}Error:{1}", Environment.NewLine, "Unexpected answer from WebService.UploadController");
                    }
                }
                // bail if response fails
                if (isError)
                {
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;
                }

                // Parse resuult
                if (ret.Result.Data.MessageBodyType != "System.Int64")
                {
                    errorMessage = string.Format("Could not initiate publishing process for this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;
                }
                // Only the Int64 form of the body is checked here; its value is not compared with
                // the file's Key.
                Int64 requestId = 0;
                if (!Int64.TryParse(ret.Result.Data.MessageBody, out requestId))
                {
                    errorMessage = string.Format("Could not initiate publishing process for this upload.{0}Error:{1}", Environment.NewLine, "unexpected format returned.");
                    file.ErrorMessages.Add(errorMessage);
                    OnUploadError(errorMessage, file, null);
                    return;
                }
            }
        }

        private void ReportProgress(bool pApproximateOnly)
        {
            int concurrentUploads = 0;
            double speed = 0;
            lock (m_syncLock)
            {
                // make sure there's no synchronization lag
                concurrentUploads = UploadingCount;
                speed = TransferRate;
                // An approximate-only report with no counted request in flight has nothing to
                // estimate and returns without raising the event.
                if (concurrentUploads == 0 && pApproximateOnly)
                {
                    return;
                }
                // calculate estimated chunk progress update
                int approximatedBytesPerFrequency = 0;
                if (concurrentUploads > 0 && IsApproximatingProgress)
                {
                    // The estimated bytes each in-flight chunk gained during one pass: rate times
                    // pass length times multiplier, split across concurrent requests. With
                    // TransferRate 100, frequency 20, multiplier 1 and two requests, each
                    // uploading chunk gains round(100*20*1/2) = 1000 bytes.
                    approximatedBytesPerFrequency = Convert.ToInt32(Math.Round(speed * ProgressReportingFrequency * ProgressReportingMultiplier / concurrentUploads));
                }
                // update the progress for each chunk
                foreach (ChunkProgress progress in m_chunkProgress)
                {
                    // complete bytes for fully uploaded items
                    if (!pApproximateOnly && progress.Chunk.IsUploadCompleted)
                    {
                        // Full reports set each completed chunk to its exact length, replacing any
                        // estimate built up for it.
                        progress.BytesUploaded = progress.Chunk.DataLength;
                    }
                    // estimate bytes for partially uploaded items
                    else if (progress.Chunk.IsUploading)
                    {
                        // Estimates build up with each report while the chunk is still uploading.
                        progress.BytesUploaded += approximatedBytesPerFrequency;
                    }
                }
                // update the progress for each file
                Dictionary<FileWrapper, long> fileUploadProgress = new Dictionary<FileWrapper, long>();
                long totalBytes = 0;
                long totalProgress = 0;
                foreach (ChunkProgress progress in m_chunkProgress)
                {
                    // track new file keys
                    if (!fileUploadProgress.ContainsKey(progress.Chunk.File))
                    {
                        fileUploadProgress.Add(progress.Chunk.File, 0);
                        // A file with errors adds its whole length to the total once, the first
                        // time one of its chunks is seen, and its chunk bytes add nothing
                        // afterward. A failed file therefore counts as fully done in the overall
                        // percentage.
                        totalProgress += progress.Chunk.File.ErrorMessages.Count == 0 ? 0 : progress.Chunk.File.File.Length;
                    }
                    // increase the total progress; use 0 if any error have occured in the file
                    totalProgress += progress.Chunk.File.ErrorMessages.Count == 0 ? progress.BytesUploaded : 0;
                    // increase the file specific progress
                    fileUploadProgress[progress.Chunk.File] += progress.BytesUploaded;
                }
                // publish the file situation
                List<FileProgress> fileProgressCollection = new List<FileProgress>();
                // The keys come from the chunk progress list, so only files that passed validation
                // count toward totalBytes.
                foreach (FileWrapper file in fileUploadProgress.Keys)
                {
                    totalBytes += file.File.Length;
                    // Per-file percentage from summed chunk progress; for example, 102400 of
                    // 409600 bytes gives 25.
                    fileProgressCollection.Add(new FileProgress(file, (double)fileUploadProgress[file] / file.File.Length * 100));
                }
                // calculate totals for the progress changed event
                UploadProgressEventArgs args = new UploadProgressEventArgs((double)totalProgress / totalBytes * 100, fileProgressCollection);
                // report the progress changed event to listeners
                OnUploadProgressChanged(args);
            }
        }

        private void UpdateTransferRate()
        {
            if (!IsApproximatingProgress)
            {
                return;
            }
            // Average over all finished chunk requests so far. For example, 409600 bytes over a
            // total duration of 2000 gives 204.8.
            TransferRate = (double)TotalBytesUploaded / TotalUploadDuration;
        }

        private bool IsCancelingComplete()
        {
            if (m_cancelUri == null)
            {
                // Without a cancel URI there is no DELETE reply to wait for, so cancelling ends at
                // once.
                return true;
            }
            foreach (FileWrapper file in Files)
            {
                // An initiated file still holds up the cancel until its cancel or queue reply has
                // come back. Files never initiated do not hold it up.
                if (file.IsUploadInitiated && !file.IsUploadPublished && !file.IsUploadCanceled)
                {
                    return false;
                }
            }
            return true;
        }

       
        protected void ValidateFileSize(FileWrapper file)
        {
            // Throws a plain Exception, which Perform records as an error message on the file.
            if (file.File.Length > MaxFileSize)
            {
                throw new Exception(string.Format("File '{0}' is larger than the maximum allowable size of {1:n0} bytes.", file.File.Name, MaxFileSize));
            }
            if (file.File.Length == 0)
            {
                // Empty files are rejected too, so every accepted file has at least one byte.
                throw new Exception(string.Format("File '{0}' is less than the minimum allowable size of 0 bytes.", file.File.Name));
            }
        }

        private long CalculateTotalBytes()
        {
            // Sums chunk lengths rather than file lengths, so rejected files add nothing.
            long total = 0;
            foreach (FileChunk chunk in UploadData)
            {
                total += chunk.DataLength;
            }
            return total;
        }

        private void ResetTracking()
        {
            // Only the upload and cancel URIs and their format strings are cleared here. Perform
            // assigns all five URIs and format strings right after calling this.
            m_uploadUri = null;
            m_cancelUri = null;
            m_uploadUriFormatString = null;
            m_cancelUriFormatString = null;
            IsUploading = false;
            IsCancelling = false;
            m_files.Clear();
            m_chunkProgress.Clear();
            m_chunkStack.Clear();
            m_fileQueue.Clear();
            m_uploadData.Clear();
            m_totalBytes = 0;
            // TotalBytesUploaded, TotalUploadDuration and TransferRate are not reset here.
            UploadingCount = 0;
        }

        private static string ReplaceUriVariable(string uri, string key, object value)
        {
            // The search ignores case, so {requestid} in a template matches the key requestID.
            key = "{" + key + "}";
            int index = 0;
            while (index != -1)
            {
                // Each search starts where the last replacement was made and covers the rest of
                // the string, so every occurrence is replaced. For
                // "{BaseUri}/f?r={resultFormat}&x={resultFormat}" with resultFormat=json, both
                // placeholders become json.
                index = uri.IndexOf(key, index, uri.Length - index, StringComparison.InvariantCultureIgnoreCase);
                if (index != -1)
                {
                    // The value is joined by string concatenation, so a null value leaves an empty
                    // string where the placeholder was.
                    uri = uri.Substring(0, index) + value + uri.Substring(index + key.Length);
                }
            }
            return uri;
        }

        /// <summary>
        /// Called first by every public setter, and so also from the constructor; it throws while
        /// IsUploading is true.
        /// </summary>
        private void CheckIfCanChangeSetting()
        {
            lock (m_syncLock)
            {
                if (IsUploading)
                {
                    throw new InvalidOperationException("Cannot change settings during the upload process.");
                }
            }
        }
        #endregion
    }
}
