using System;

namespace TachoShareLibrary
{
    /// <summary>
    /// Detail of a failed agent call: the innermost exception that caused it.
    /// </summary>
    public class AgentFault
    {
        private readonly Exception cause;

        public AgentFault(Exception cause)
        {
            this.cause = cause;
        }

        public Exception GetCause()
        {
            return cause;
        }
    }
}
