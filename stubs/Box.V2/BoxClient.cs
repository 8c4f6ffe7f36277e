// Stand-in for the Box.V2 SDK (not served here), written for this project: only the members
// BoxWrapper calls, working on a local folder. This file: the client, its config, the progress
// report of chunked uploads and the error type the stand-in throws.
using System;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Managers;

namespace Box.V2
{
    public class BoxClient
    {
        private readonly AuthRepository auth;

        public BoxClient(IBoxConfig boxConfig) : this(boxConfig, null)
        {
        }

        public BoxClient(IBoxConfig boxConfig, OAuthSession authSession)
        {
            auth = new AuthRepository(boxConfig, authSession);
            FilesManager = new BoxFilesManager(auth);
            FoldersManager = new BoxFoldersManager(auth);
            SearchManager = new BoxSearchManager(auth);
            UsersManager = new BoxUsersManager(auth);
        }

        public IAuthRepository Auth => auth;

        public BoxFilesManager FilesManager { get; }

        public BoxFoldersManager FoldersManager { get; }

        public BoxSearchManager SearchManager { get; }

        public BoxUsersManager UsersManager { get; }
    }
}

namespace Box.V2.Config
{
    public interface IBoxConfig
    {
        string ClientId { get; }

        Uri RedirectUri { get; }
    }

    public class BoxConfig : IBoxConfig
    {
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
            ClientId = clientId;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }

        public Uri RedirectUri { get; }
    }
}

namespace Box.V2.Utility
{
    /// <summary>Percent of a chunked upload done.</summary>
    public class BoxProgress
    {
        public int progress { get; internal set; }
    }
}

namespace Box.V2.Exceptions
{
    /// <summary>An error answered by the drive, e.g. "not_found" (404) or "item_name_in_use" (409).</summary>
    public class BoxAPIException : Exception
    {
        internal BoxAPIException(string code, int status, string message) : base(code + " (" + status + "): " + message)
        {
        }
    }
}
