/*
 * Raised when a response's media type is not the expected one; both types appear in the message.
 */
using System;

namespace TachoShareAgent
{
    public class UnexpectedResponseMediaTypeException : Exception
    {
        public UnexpectedResponseMediaTypeException(string expected, string actual)
            : base(string.Format("Expected a response of media type '{0}' but got '{1}'", expected, actual))
        {
        }
    }
}
