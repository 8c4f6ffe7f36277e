// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the sign-in, a plain stand-in. The
// authorize URI leads straight back to the redirect URI with a code issued here, and the code
// exchange turns that code into locally generated tokens; no server is asked.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace Dropbox.Api
{
    public enum OAuthResponseType
    {
        Code
    }

    public enum TokenAccessType
    {
        Legacy,
        Online,
        Offline
    }

    public enum IncludeGrantedScopes
    {
        None
    }

    public class OAuth2Response
    {
        internal OAuth2Response(string accessToken, string refreshToken, string uid, DateTime? expiresAt, string[] scopeList)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            Uid = uid;
            ExpiresAt = expiresAt;
            ScopeList = scopeList;
        }

        public string AccessToken { get; }

        public string RefreshToken { get; }

        public string Uid { get; }

        public DateTime? ExpiresAt { get; }

        public string[] ScopeList { get; }
    }

    public static class DropboxOAuth2Helper
    {
        private sealed class Grant
        {
            public string ClientId;
            public string RedirectUri;
            public TokenAccessType TokenAccessType;
            public string[] Scopes;
        }

        /// <summary>Codes issued by GetAuthorizeUri and not yet exchanged.</summary>
        private static readonly ConcurrentDictionary<string, Grant> grants = new ConcurrentDictionary<string, Grant>();

        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, Uri redirectUri, string state = null,
            TokenAccessType tokenAccessType = TokenAccessType.Legacy, string[] scopeList = null, IncludeGrantedScopes includeGrantedScopes = IncludeGrantedScopes.None)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }
            if (redirectUri == null)
            {
                throw new ArgumentNullException(nameof(redirectUri));
            }
            string code = NewToken();
            grants[code] = new Grant { ClientId = clientId, RedirectUri = redirectUri.ToString(), TokenAccessType = tokenAccessType, Scopes = scopeList };
            var builder = new UriBuilder(redirectUri);
            string query = "code=" + Uri.EscapeDataString(code);
            if (state != null)
            {
                query += "&state=" + Uri.EscapeDataString(state);
            }
            builder.Query = query;
            return builder.Uri;
        }

        /// <summary>
        /// Checks the redirect (error, state, a code issued here to this app key and redirect URI)
        /// and answers with new tokens. Online and offline tokens expire after 4 hours; only
        /// offline access gets a refresh token.
        /// </summary>
        public static Task<OAuth2Response> ProcessCodeFlowAsync(Uri responseUri, string appKey, string appSecret = null, string redirectUri = null, string state = null)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(responseUri.Query);
            if (query["error"] != null)
            {
                throw new InvalidOperationException("Authorization failed: " + query["error"] + " " + query["error_description"]);
            }
            if (state != null && query["state"] != state)
            {
                throw new ArgumentException("The state in the redirect does not match.");
            }
            string code = query["code"];
            Grant grant;
            if (string.IsNullOrEmpty(code) || !grants.TryRemove(code, out grant))
            {
                throw new InvalidOperationException("invalid_grant: unknown or used code");
            }
            if (grant.ClientId != appKey)
            {
                throw new InvalidOperationException("invalid_client: the code was issued to another app key");
            }
            if (redirectUri != null && redirectUri != grant.RedirectUri)
            {
                throw new InvalidOperationException("invalid_grant: redirect_uri mismatch");
            }
            string refreshToken = grant.TokenAccessType == TokenAccessType.Offline ? NewToken() : null;
            DateTime? expiresAt = grant.TokenAccessType == TokenAccessType.Legacy ? (DateTime?)null : NewExpiry();
            var response = new OAuth2Response(NewToken(), refreshToken, LocalDrive.Uid, expiresAt, grant.Scopes);
            return Task.FromResult(response);
        }

        internal static string NewToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Local time, as the callers compare it with DateTime.Now.</summary>
        internal static DateTime NewExpiry()
        {
            return DateTime.Now.AddHours(4);
        }
    }
}
