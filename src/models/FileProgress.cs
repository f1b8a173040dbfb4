namespace pellenix.system.webservice.models
{
    /// <summary>
    /// The share of one file uploaded so far, in percent.
    /// </summary>
    public class FileProgress
    {
        public FileProgress(FileWrapper file, double percent)
        {
            File = file;
            Percent = percent;
        }

        public FileWrapper File { get; private set; }

        public double Percent { get; private set; }
    }
}
