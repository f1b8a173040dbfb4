using System;
using pellenix.system.webservice.models;

namespace pellenix.system.webservice.service
{
    /// <summary>
    /// Carries the file whose upload started or completed.
    /// </summary>
    public class UploadFileEventArgs : EventArgs
    {
        public UploadFileEventArgs(FileWrapper file)
        {
            File = file;
        }

        public FileWrapper File { get; private set; }
    }
}
