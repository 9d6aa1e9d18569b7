using System;
using System.Net;

namespace TachoShareAgent
{
    /// <summary>
    /// The server answered with a status the caller did not expect; the answer's text is kept.
    /// </summary>
    public class ServerResponseException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public string Content { get; }

        public ServerResponseException(HttpStatusCode statusCode, string content)
            : base(string.Format("Unexpected server response {0}", (int)statusCode))
        {
            StatusCode = statusCode;
            Content = content;
        }

        /// <summary>
        /// Status and content of a ServerResponseException, for example "400 (BadRequest): {...}";
        /// null for any other exception.
        /// </summary>
        public static string Format(Exception exception)
        {
            var serverResponse = exception as ServerResponseException;
            if (serverResponse == null)
            {
                return null;
            }
            return string.Format("{0} ({1}): {2}", (int)serverResponse.StatusCode, serverResponse.StatusCode, serverResponse.Content);
        }
    }
}
