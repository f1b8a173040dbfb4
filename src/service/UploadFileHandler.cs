/*
 * Signature for handlers that receive per-file upload details in UploadFileEventArgs.
 */
namespace pellenix.system.webservice.service
{
    public delegate void UploadFileHandler(object sender, UploadFileEventArgs e);
}
