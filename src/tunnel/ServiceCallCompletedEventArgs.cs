/*
 * Carries a service call's text result, error and caller state. Only this assembly can create it.
 * Reading Result rethrows the stored error, so handlers should check Error before reading Result.
 */
using System;

namespace pellenix.system.webservice.tunnel
{
    public class ServiceCallCompletedEventArgs : System.EventArgs
    {
        private readonly String m_result;

        public String Result
        {
            get
            {
                if (this.Error != null)
                    throw this.Error;

                return this.m_result;
            }
        }

        public Object State { get; private set; }

        public Exception Error { get; private set; }

        internal ServiceCallCompletedEventArgs(
            String result, Exception error, Object state)
        {
            this.m_result = result;
            this.Error = error;
            this.State = state;
        }
    }
}
