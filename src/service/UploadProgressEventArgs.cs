using System;
using System.Collections.Generic;
using pellenix.system.webservice.models;

namespace pellenix.system.webservice.service
{
    /// <summary>
    /// Carries the percentage of the whole upload done and that of each file.
    /// </summary>
    public class UploadProgressEventArgs : EventArgs
    {
        public UploadProgressEventArgs(double totalPercent, List<FileProgress> files)
        {
            TotalPercent = totalPercent;
            Files = files;
        }

        public double TotalPercent { get; private set; }

        public List<FileProgress> Files { get; private set; }
    }
}
