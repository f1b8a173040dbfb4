using System;
using pellenix.system.webservice.models;

namespace pellenix.system.webservice.service
{
    /// <summary>
    /// Carries the message of an upload error, the file it hit and the chunk, if one was sent.
    /// </summary>
    public class UploadErrorEventArgs : EventArgs
    {
        public UploadErrorEventArgs(String error, FileWrapper file, FileChunk chunk)
        {
            Error = error;
            File = file;
            Chunk = chunk;
        }

        public String Error { get; private set; }

        public FileWrapper File { get; private set; }

        public FileChunk Chunk { get; private set; }
    }
}
