// Stand-in for the Microsoft.Graph v4 SDK (not restorable here), written for this project: the client and the
// sign-in hook OneDriveWrapper uses. Requests are served by a local folder (LocalDrive); the auth provider is
// only called with each request message, nothing is sent.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            if (AuthenticateRequestAsyncDelegate == null)
            {
                return Task.CompletedTask;
            }
            return AuthenticateRequestAsyncDelegate(request);
        }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
            Drive = LocalDrive.Open();
        }

        public string BaseUrl { get; } = "https://graph.microsoft.com/v1.0";

        public IAuthenticationProvider AuthenticationProvider { get; }

        internal LocalDrive Drive { get; }

        public UserRequestBuilder Me
        {
            get { return new UserRequestBuilder(this, "me"); }
        }

        // Builds the request message a real client would send and hands it to the auth provider.
        internal async Task AuthenticateAsync(HttpMethod method, string url, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl + "/" + url))
            {
                if (AuthenticationProvider != null)
                {
                    await AuthenticationProvider.AuthenticateRequestAsync(request);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
