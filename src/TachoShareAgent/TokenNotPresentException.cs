using System;

namespace TachoShareAgent
{
    /// <summary>
    /// A call to the service was made before any sign-in gave a token.
    /// </summary>
    public class TokenNotPresentException : Exception
    {
        public TokenNotPresentException() : base("No access token: log in first")
        {
        }
    }
}
