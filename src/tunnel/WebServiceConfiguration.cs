/*
 * Holds the upload and queue service addresses in a process-wide instance. CreateInstance must run
 * first, because before that, reading either property dereferences a null instance.
 */
using System;

namespace pellenix.system.webservice.tunnel
{
    public class WebServiceConfiguration
    {
        private static WebServiceConfiguration m_instance = null;
        private readonly String m_uploadServiceAddress;
        private readonly String m_queueServiceAddress;

        private WebServiceConfiguration(String uploadAddress, String queueAddress)
        {
            this.m_uploadServiceAddress = uploadAddress;
            this.m_queueServiceAddress = queueAddress;
        }

        public static String UploadServiceAddress
        {
            get { return m_instance.m_uploadServiceAddress; }
        }

        public static String QueueServiceAddress
        {
            get { return m_instance.m_queueServiceAddress; }
        }

        public static void CreateInstance(String uploadAddress, String queueAddress)
        {
            // Later calls are ignored, so the addresses passed in the first call stay fixed for
            // the process.
            if (m_instance == null)
            {
                m_instance = new WebServiceConfiguration(uploadAddress, queueAddress);
            }
        }
    }
}
