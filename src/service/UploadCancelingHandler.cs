/*
 * Signature for handlers told that an upload is being canceled.
 */
using System;

namespace pellenix.system.webservice.service
{
    public delegate void UploadCancelingHandler(object sender, EventArgs e);
}
