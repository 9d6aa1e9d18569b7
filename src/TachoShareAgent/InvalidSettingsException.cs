/*
 * Exception type that only passes its message to the base Exception.
 */
using System;

namespace TachoShareAgent
{
    class InvalidSettingsException : Exception
    {
        public InvalidSettingsException(String message) : base(message)
        {
        }
    }
}
