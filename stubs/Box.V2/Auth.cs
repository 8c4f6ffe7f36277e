// Stand-in for the Box.V2 SDK (not served here), written for this project: only the members
// BoxWrapper calls, working on a local folder. This file: the sign-in, a plain stand-in. Any
// authorization code from the sign-in window is exchanged for locally generated tokens; an expired
// access token is renewed from the refresh token before the next call, which raises
// SessionAuthenticated as the SDK does after a refresh. No server is asked.
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Box.V2.Config;
using Box.V2.Exceptions;

namespace Box.V2.Auth
{
    public class OAuthSession
    {
        public OAuthSession(string access_token, string refresh_token, int expires_in, string token_type)
        {
            AccessToken = access_token;
            RefreshToken = refresh_token;
            ExpiresIn = expires_in;
        }

        public string AccessToken { get; }

        public string RefreshToken { get; }

        /// <summary>Seconds the access token is valid for, counted from when the session was handed over.</summary>
        public int ExpiresIn { get; }
    }

    public class SessionAuthenticatedEventArgs : EventArgs
    {
        public SessionAuthenticatedEventArgs(OAuthSession session)
        {
            Session = session;
        }

        public OAuthSession Session { get; }
    }

    public interface IAuthRepository
    {
        Task<OAuthSession> AuthenticateAsync(string authCode);

        event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;
    }

    internal sealed class AuthRepository : IAuthRepository
    {
        private const int TokenLifetime = 3600;

        private readonly IBoxConfig config;
        private readonly object gate = new object();
        private OAuthSession session;
        private DateTime expiresAt;

        internal AuthRepository(IBoxConfig config, OAuthSession session)
        {
            this.config = config;
            if (session != null)
            {
                Use(session);
            }
        }

        public event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;

        public Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(authCode))
                {
                    throw new BoxAPIException("invalid_grant", 400, "no authorization code");
                }
                if (config == null || string.IsNullOrEmpty(config.ClientId))
                {
                    throw new BoxAPIException("invalid_client", 400, "no client id");
                }
                OAuthSession issued = NewSession();
                lock (gate)
                {
                    Use(issued);
                }
                SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(issued));
                return issued;
            });
        }

        /// <summary>Run before every drive call: fails without a session, renews an expired access token.</summary>
        internal void CheckSession()
        {
            OAuthSession renewed;
            lock (gate)
            {
                if (session == null || (string.IsNullOrEmpty(session.AccessToken) && string.IsNullOrEmpty(session.RefreshToken)))
                {
                    throw new BoxAPIException("unauthorized", 401, "not signed in");
                }
                if (!string.IsNullOrEmpty(session.AccessToken) && DateTime.Now < expiresAt)
                {
                    return;
                }
                if (string.IsNullOrEmpty(session.RefreshToken))
                {
                    throw new BoxAPIException("unauthorized", 401, "the access token has expired");
                }
                renewed = NewSession();
                Use(renewed);
            }
            SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(renewed));
        }

        private void Use(OAuthSession newSession)
        {
            session = newSession;
            expiresAt = DateTime.Now.AddSeconds(newSession.ExpiresIn);
        }

        private static OAuthSession NewSession()
        {
            return new OAuthSession(NewToken(), NewToken(), TokenLifetime, "bearer");
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
