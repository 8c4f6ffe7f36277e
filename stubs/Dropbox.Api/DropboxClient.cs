// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the client, its config and the
// error type the stand-in throws.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api.Files.Routes;
using Dropbox.Api.Users.Routes;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        /// <summary>The user agent is not needed by the local drive.</summary>
        public DropboxClientConfig(string userAgent)
        {
        }

        /// <summary>Kept for the caller; the local drive needs no HTTP.</summary>
        public HttpClient HttpClient { get; set; }
    }

    /// <summary>
    /// Client for the local drive (DROPBOX_STUB_ROOT). Tokens are only carried and renewed
    /// locally, as the sign-in stand-in issued them.
    /// </summary>
    public class DropboxClient
    {
        private string accessToken;
        private readonly string refreshToken;
        private DateTime? expiresAt;

        public DropboxClient(string oauth2AccessToken, string oauth2RefreshToken, DateTime oauth2AccessTokenExpiresAt, string appKey, string appSecret, DropboxClientConfig config)
            : this(oauth2AccessToken, oauth2RefreshToken, appKey, appSecret, config)
        {
            expiresAt = oauth2AccessTokenExpiresAt;
        }

        public DropboxClient(string oauth2AccessToken, string oauth2RefreshToken, string appKey, string appSecret, DropboxClientConfig config)
        {
            if (string.IsNullOrEmpty(oauth2AccessToken) && string.IsNullOrEmpty(oauth2RefreshToken))
            {
                throw new ArgumentException("An access token or a refresh token is needed.");
            }
            accessToken = oauth2AccessToken;
            refreshToken = oauth2RefreshToken;
            Files = new FilesUserRoutes();
            Users = new UsersUserRoutes();
        }

        public FilesUserRoutes Files { get; }

        public UsersUserRoutes Users { get; }

        /// <summary>
        /// Issues a new short-lived access token from the refresh token. True when refreshed, false
        /// when there is no refresh token.
        /// </summary>
        public Task<bool> RefreshAccessToken(string[] scopeList)
        {
            if (string.IsNullOrEmpty(refreshToken))
            {
                return Task.FromResult(false);
            }
            accessToken = DropboxOAuth2Helper.NewToken();
            expiresAt = DropboxOAuth2Helper.NewExpiry();
            return Task.FromResult(true);
        }

        public string GetAccessToken()
        {
            return accessToken;
        }

        public DateTime? GetAccessTokenExpire()
        {
            return expiresAt;
        }
    }

    /// <summary>An error answered by the drive; ErrorResponse is the error tag, e.g. "path/not_found/".</summary>
    public class ApiException<TError> : Exception
    {
        internal ApiException(TError error, string message) : base(message)
        {
            ErrorResponse = error;
        }

        public TError ErrorResponse { get; }
    }
}
