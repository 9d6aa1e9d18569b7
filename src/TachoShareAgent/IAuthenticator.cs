/*
 * Declares the authentication contract: logging in to an account, revoking the refresh token, and
 * sending requests while holding the current token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TachoShareAgent
{
    public interface IAuthenticator
    {
        System.Threading.Tasks.Task Login(string accountName, string username, string password);
        System.Threading.Tasks.Task RevokeRefreshToken();

        /// <summary>
        /// Takes a factory rather than a ready message, so an implementation can build a fresh
        /// request each time it sends.
        /// </summary>
        System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> AuthenticateAndSend(
            System.Net.Http.HttpClient client, Func<HttpRequestMessage> requestBuilder);


        Token AuthToken { get; set; }
    }
}
