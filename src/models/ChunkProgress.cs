namespace pellenix.system.webservice.models
{
    /// <summary>
    /// How many bytes of one chunk count as uploaded in the progress reports.
    /// </summary>
    public class ChunkProgress
    {
        public ChunkProgress(FileChunk chunk)
        {
            Chunk = chunk;
        }

        public FileChunk Chunk { get; private set; }

        public long BytesUploaded { get; set; }
    }
}
