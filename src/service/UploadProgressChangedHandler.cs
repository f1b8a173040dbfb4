/*
 * Signature for handlers that receive upload progress in UploadProgressEventArgs.
 */
namespace pellenix.system.webservice.service
{
    public delegate void UploadProgressChangedHandler(object sender, UploadProgressEventArgs e);
}
