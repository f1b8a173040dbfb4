/*
 * Signature for handlers told that an upload was canceled.
 */
using System;

namespace pellenix.system.webservice.service
{
    public delegate void UploadCanceledHandler(object sender, EventArgs e);
}
