using System;

namespace TachoShareAgent
{
    /// <summary>
    /// The sign-in server refused the account, user or password.
    /// </summary>
    public class InvalidUserCredentialsException : Exception
    {
        public InvalidUserCredentialsException() : base("Invalid user credentials")
        {
        }
    }
}
