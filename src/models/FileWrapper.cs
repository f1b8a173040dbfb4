#region
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
#endregion
namespace pellenix.system.webservice.models
{
    /// <summary>
    /// One file of an upload: its chunks, its state on the service and its running CRC-32.
    /// </summary>
    public class FileWrapper
    {
        #region member fields
        private readonly FileInfo m_file;
        private readonly List<String> m_errorMessages = new List<String>();
        private readonly List<FileChunk> m_chunks = new List<FileChunk>();
        private readonly Dictionary<String, String> m_parameters = new Dictionary<String, String>();
        private readonly Crc32 m_runningCrc = new Crc32();
        #endregion
        //------------------------------------------------------------------------
        #region constructor
        public FileWrapper(FileInfo file)
        {
            m_file = file;
            // long.MaxValue stands for "no id from the service yet".
            Key = long.MaxValue;
        }
        #endregion
        //------------------------------------------------------------------------
        #region properties
        public FileInfo File
        {
            get
            {
                return m_file;
            }
        }

        public List<String> ErrorMessages
        {
            get
            {
                return m_errorMessages;
            }
        }

        public List<FileChunk> Chunks
        {
            get
            {
                return m_chunks;
            }
        }

        /// <summary>
        /// Values put, URL-encoded, where {key} stands in the upload format string.
        /// </summary>
        public Dictionary<String, String> Parameters
        {
            get
            {
                return m_parameters;
            }
        }

        public bool IsUnsupported { get; set; }

        public bool IsUploadInitiated { get; set; }

        public bool IsUploadCanceling { get; set; }

        public bool IsUploadCanceled { get; set; }

        public bool IsUploadCompleted { get; set; }

        public bool IsUploadPublished { get; set; }

        /// <summary>
        /// The request id the service gave when the upload was initiated.
        /// </summary>
        public long Key { get; set; }

        /// <summary>
        /// The CRC-32 of the file up to the start of the chunk last read.
        /// </summary>
        public uint PrevCRC { get; set; }

        /// <summary>
        /// The CRC-32 of the file up to the end of the chunk last read.
        /// </summary>
        public uint CurrCRC { get; set; }

        /// <summary>
        /// The CRC-32 over every chunk read so far, which FileChunk.GetData advances.
        /// </summary>
        internal Crc32 RunningCrc
        {
            get
            {
                return m_runningCrc;
            }
        }
        #endregion
    }
}
