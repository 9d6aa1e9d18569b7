/*
 * Handles authentication against a token endpoint for requests to a server. Login posts a password
 * grant and stores the returned Token in AuthToken. AuthenticateAndSend then attaches that token
 * as a Bearer header to caller-built requests. On a 401 it refreshes the token through the same
 * endpoint and retries once. Login must succeed before AuthenticateAndSend, or a
 * TokenNotPresentException is thrown. Token-endpoint calls use the client held in the field, while
 * authenticated calls use whichever HttpClient the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Common.Logging;
using Newtonsoft.Json;
using System.Net.Mime;
using TachoShareLibrary;


namespace TachoShareAgent
{
    public class Authenticator : IAuthenticator
    {
        /// <summary>
        /// Read once per process from the executing assembly and sent as the product and version of
        /// every User-Agent header this class adds.
        /// </summary>
        private static readonly String APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static readonly String PRODUCT_NAME = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;

        private const String INVALID_TOKEN_ERROR = "invalid_token";
        private const String INVALID_GRANT_ERROR = "invalid_grant";

        private HttpClient client;

        private ILog logger;

        public Token AuthToken { get; set; }

        /// <summary>
        /// Creates its own HttpClient. The chained constructor runs first, so the logger already
        /// exists when the version is logged.
        /// </summary>
        public Authenticator(ILogFactory logFactory)
            : this(logFactory, new HttpClient())
        {
            this.logger.Info("Program Version " + Authenticator.APP_VERSION);
        }

        public Authenticator(ILogFactory logFactory, HttpClient client)
        {
            this.client = client;
            this.logger = logFactory.GetTypeLogger<Authenticator>();
        }

        /// <summary>
        /// Needed for JSON deserialization
        /// </summary>
        public Authenticator()
        {
        }

        public async Task Login(string accountName, string username, string password)
        {
            // The server expects the account folded into the username, so user "user1" in account
            // "account1" is sent as "user1@account1".
            String usernameWithAccount = username + "@" + accountName;
            HttpRequestMessage request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = ConnectionSettings.GetTokenUri(),
                Content = new FormUrlEncodedContent(new List<KeyValuePair<String, String>>
                {
                    GrantType.PASSWORD.ToKeyValue(),
                    new KeyValuePair<String, String>("username", usernameWithAccount),
                    new KeyValuePair<String, String>("password", password),
                    new KeyValuePair<String, String>("scope", ConnectionSettings.GetScope() ),
                    new KeyValuePair<String, String>("client_id", ConnectionSettings.GetClientId())
                })
            };
            // Token requests carry Basic client authorization instead of a Bearer token, because
            // no access token exists yet.
            AddClientAuthorization(request);
            this.logger.Info(String.Format("Login for user \"{0}\"", usernameWithAccount));
            // On success AuthToken is replaced. Any other outcome throws, and AuthToken keeps its
            // previous value.
            await SendAndUpdate(request);
        }

        /// <summary>
        /// Needs a non-null AuthToken. Its only caller, AuthenticateAndSend, reaches it after
        /// AddAuthHeaderAndSend has already thrown when no token is present.
        /// </summary>
        private async Task RefreshToken()
        {
            HttpRequestMessage request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = ConnectionSettings.GetTokenUri(),
                Content = new FormUrlEncodedContent(new List<KeyValuePair<String, String>>
            {
                GrantType.REFRESH_TOKEN.ToKeyValue(),
                new KeyValuePair<String, String>("refresh_token", AuthToken.RefreshToken),
                new KeyValuePair<String, String>("client_id", ConnectionSettings.GetClientId())
            })
            };
            AddClientAuthorization(request);
            this.logger.Info("Refreshing token");
            await SendAndUpdate(request);
        }

        /// <summary>
        /// Does nothing when there is no token or no refresh token.
        /// </summary>
        public async Task RevokeRefreshToken()
        {
            if (AuthToken != null && AuthToken.RefreshToken != null)
            {
                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = ConnectionSettings.GetRevokeRefreshTokenUri(),
                    Content = new FormUrlEncodedContent(new List<KeyValuePair<String, String>>
                {
                    new KeyValuePair<String, String>("refresh_token", AuthToken.RefreshToken)
                })
                };
                AddClientAuthorization(request);
                this.logger.Info("Revoking Refresh Token");
                
                // The response is neither checked nor parsed, and AuthToken is left unchanged.
                await this.client.SendAsync(request);
                //Since success is not needed
            }
        }
        
        /// <summary>
        /// Shared by Login and RefreshToken, so both keep the same error mapping. Only status 200
        /// yields a token.
        /// </summary>
        private async Task SendAndUpdate(HttpRequestMessage request)
        {
            var response = await client.SendAsync(request);
  
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    AuthToken = await MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<Token>(response);
                    break;
                case HttpStatusCode.BadRequest:
                    var error = await MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<Error>(response);
                    // A 400 becomes InvalidUserCredentialsException only when both conditions
                    // hold: the error code is invalid_grant or invalid_client, and the description
                    // mentions "credentials". Every other 400 falls through to
                    // ServerResponseException with the raw body.
                    if (error.ErrorCode == INVALID_GRANT_ERROR ||
                        error.ErrorCode == "invalid_client")
                    {
                        if (error.ErrorDescription != null && error.ErrorDescription.Contains("credentials"))
                        {
                            throw new InvalidUserCredentialsException();
                        }
                    }
                    throw new ServerResponseException(response.StatusCode, await response.Content.ReadAsStringAsync());
                default:
                    throw new ServerResponseException(response.StatusCode, await response.Content.ReadAsStringAsync());
            }     
        }

        /// <summary>
        /// Sends an HTTP request with Authentication-Headers added.
        /// There are two cases handled: token expired or token is invalid
        /// </summary>
        public virtual async Task<HttpResponseMessage> AuthenticateAndSend(HttpClient client, Func<HttpRequestMessage> requestBuilder)
        {
            // A request builder is taken instead of a request because an HttpRequestMessage can be
            // sent only once, and the retry needs a fresh one.
            var response = await AddAuthHeaderAndSend(client, requestBuilder);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                logger.Warn("Access token expired or invalid, refreshing and retrying");
                await RefreshToken();
                // Only one retry is made. If this second attempt also returns 401, that response
                // is returned to the caller as it is. If the refresh itself fails, its exception
                // propagates instead.
                return await AddAuthHeaderAndSend(client, requestBuilder);
            }
            return response;
        }

        /// <summary>
        /// Detects token errors by plain substring search over the response body and the serialized
        /// headers, covering both invalid_token and invalid_grant.
        /// </summary>
        private async Task<bool> IsInvalidToken(HttpResponseMessage response )
        {
            String readAsString = await response.Content.ReadAsStringAsync();
            String headerAsString = response.Headers.ToString();
            
            return readAsString.Contains(Authenticator.INVALID_TOKEN_ERROR) ||
                    headerAsString.Contains(Authenticator.INVALID_TOKEN_ERROR) ||
                    readAsString.Contains(Authenticator.INVALID_GRANT_ERROR) ||
                    headerAsString.Contains(Authenticator.INVALID_GRANT_ERROR);
        }

        private async Task<HttpResponseMessage> AddAuthHeaderAndSend(HttpClient client, Func<HttpRequestMessage> requestBuilder)
        {
            // The builder runs before the null check, so a request is built even when the call
            // then throws for a missing token.
            var request = requestBuilder.Invoke();
            if (AuthToken == null)
            {
                throw new TokenNotPresentException();
            }
            // Uses the AuthToken in effect at call time, which is why the retry after a refresh
            // sends the new access token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken.AccessToken);
            AddUserAgent(request);
            return await client.SendAsync(request);
        }

        private static void AddClientAuthorization(HttpRequestMessage request)
        {
            // The Basic credential is the Base64 of the URI-escaped client id alone, with no colon
            // or secret appended.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Base64Encode(Uri.EscapeUriString(ConnectionSettings.GetClientId())));
            AddUserAgent(request);
        }

        private static void AddUserAgent(HttpRequestMessage request)
        {
            // Appends a product token. Each request gets a single entry because every call builds
            // a new request.
            request.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(Authenticator.PRODUCT_NAME, Authenticator.APP_VERSION));
        }

        private static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// A fixed set of grant types, so only the two instances defined here can be sent as
        /// grant_type.
        /// </summary>
        private class GrantType
        {
            public static readonly GrantType PASSWORD = new GrantType("password");
            public static readonly GrantType REFRESH_TOKEN = new GrantType("refresh_token");

            private const String PARAM_NAME = "grant_type";

            private readonly String value;

            private GrantType(String value)
            {
                this.value = value;
            }

            public override string ToString()
            {
                return value;
            }

            public KeyValuePair<String, String> ToKeyValue()
            {
                // PASSWORD yields the form pair ("grant_type", "password"), and REFRESH_TOKEN
                // yields ("grant_type", "refresh_token").
                return new KeyValuePair<string, string>(PARAM_NAME, value);
            }
        }
    }
}
