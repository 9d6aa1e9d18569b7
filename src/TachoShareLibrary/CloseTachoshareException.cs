using System;

namespace TachoShareLibrary
{
    /// <summary>
    /// Thrown during the update process when the program has to close.
    /// </summary>
    public class CloseTachoshareException : Exception
    {
        public CloseTachoshareException(string message) : base(message)
        {
        }
    }
}
