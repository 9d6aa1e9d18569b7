/*
 * Builds the authentication server and TachoShare endpoint addresses from application settings and
 * supplies fixed client id and scope values.
 */
using System;
using System.Configuration;

namespace TachoShareAgent
{
    public class ConnectionSettings
    {
        private const string CLIENT_ID = "tachoshare-agent";
        private const string SCOPE = "offline_access";


        public static Uri GetTokenUri()
        {
            UriBuilder url = GetAuthUri();
            // The configured path is appended as plain text with no separator added, so a base
            // path of "/auth" and a setting of "/token" give "/auth/token".
            url.Path += ConfigurationManager.AppSettings["keycloakTokenPath"];
            return url.Uri;
        }

        public static Uri GetRevokeRefreshTokenUri()
        {
            UriBuilder url = GetAuthUri();
            url.Path += ConfigurationManager.AppSettings["keycloakRevokeRefreshTokenPath"];
            return url.Uri;
        }

        private static UriBuilder GetAuthUri()
        {
            return new UriBuilder(ConfigurationManager.AppSettings["authServer"]);
        }

        public static string GetClientId()
        {
            return CLIENT_ID;
        }

        public static string GetScope()
        {
            return SCOPE;
        }

        public static Uri GetTachoShare()
        {
            return new Uri(ConfigurationManager.AppSettings["tachoShare"]);
        }

    }
}
