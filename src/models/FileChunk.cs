#region
using System;
using System.Diagnostics;
using System.IO;
#endregion
namespace pellenix.system.webservice.models
{
    /// <summary>
    /// One block of a file, read and sent on its own; chunks are numbered from 1.
    /// </summary>
    public class FileChunk
    {
        #region member fields
        private readonly FileWrapper m_file;
        private readonly int m_chunkNumber;
        private readonly long m_offset;
        private readonly int m_dataLength;
        private readonly Stopwatch m_transferTimer = new Stopwatch();
        #endregion
        //------------------------------------------------------------------------
        #region constructor
        private FileChunk(FileWrapper file, int chunkNumber, long offset, int dataLength)
        {
            m_file = file;
            m_chunkNumber = chunkNumber;
            m_offset = offset;
            m_dataLength = dataLength;
        }
        #endregion
        //------------------------------------------------------------------------
        #region properties
        public FileWrapper File
        {
            get
            {
                return m_file;
            }
        }

        public int ChunkNumber
        {
            get
            {
                return m_chunkNumber;
            }
        }

        public int DataLength
        {
            get
            {
                return m_dataLength;
            }
        }

        public FileChunk NextChunk { get; private set; }

        public String UploadError { get; set; }

        public bool IsUploading { get; private set; }

        public bool IsUploadCompleted { get; private set; }

        public bool IsUploadSuccessful
        {
            get
            {
                return IsUploadCompleted && UploadError == null;
            }
        }

        /// <summary>
        /// How long the last upload of this chunk took, in whole milliseconds rounded up.
        /// </summary>
        public long TransferTime { get; private set; }
        #endregion
        //------------------------------------------------------------------------
        #region methods
        /// <summary>
        /// Cuts the file into chunks of at most maxSize bytes, each linked to the next, into
        /// file.Chunks.
        /// </summary>
        public static void CreateChunks(FileWrapper file, int maxSize)
        {
            FileChunk previous = null;
            long offset = 0;
            while (offset < file.File.Length)
            {
                FileChunk chunk = new FileChunk(file, file.Chunks.Count + 1, offset, (int)Math.Min(maxSize, file.File.Length - offset));
                if (previous != null)
                {
                    previous.NextChunk = chunk;
                }
                file.Chunks.Add(chunk);
                previous = chunk;
                offset += chunk.DataLength;
            }
        }

        /// <summary>
        /// Reads the chunk's bytes from the file and advances the file's running CRC-32: PrevCRC
        /// takes the old CurrCRC, and CurrCRC the CRC of the file up to this chunk's end.
        /// </summary>
        public byte[] GetData()
        {
            byte[] data = new byte[m_dataLength];
            using (FileStream stream = m_file.File.OpenRead())
            {
                stream.Position = m_offset;
                stream.ReadExactly(data, 0, m_dataLength);
            }
            m_file.RunningCrc.Append(data);
            m_file.PrevCRC = m_file.CurrCRC;
            m_file.CurrCRC = m_file.RunningCrc.GetCurrentHashAsUInt32();
            return data;
        }

        public void StartUpload()
        {
            IsUploading = true;
            IsUploadCompleted = false;
            m_transferTimer.Restart();
        }

        public void EndUpload()
        {
            m_transferTimer.Stop();
            TransferTime = (long)Math.Ceiling(m_transferTimer.Elapsed.TotalMilliseconds);
            IsUploading = false;
            IsUploadCompleted = true;
        }
        #endregion
    }
}
