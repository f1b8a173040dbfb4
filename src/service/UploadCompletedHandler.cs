/*
 * Signature for handlers told that an upload has completed.
 */
using System;

namespace pellenix.system.webservice.service
{
    public delegate void UploadCompletedHandler(object sender, EventArgs e);
}
