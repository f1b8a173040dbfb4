/*
 * Signature for handlers that receive upload failure details in UploadErrorEventArgs.
 */
namespace pellenix.system.webservice.service
{
    public delegate void UploadErrorHandler(object sender, UploadErrorEventArgs e);
}
