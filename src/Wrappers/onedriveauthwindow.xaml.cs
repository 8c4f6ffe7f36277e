using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Tallenia.Utils;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Interaction logic for OneDriveAuthWindow.xaml
    /// </summary>
    public partial class OneDriveAuthWindow : Window
    {
        // Request a code from OneDrive
        // to use in the next step to get tokens. Code may be returned via GET or POST.
        private static string LOGIN_URL = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id={0}&response_type=code&redirect_uri={1}&response_mode=query&scope={2}";
        // Exchange a code for tokens returned as JSON
        private static string ACCESS_TOKEN_URL = "https://login.microsoftonline.com/common/oauth2/v2.0/token";

        private Uri loginUri;

        private bool canceled = false;
        private string authorizationCode = null;
        private Dictionary<string, object> redirectError = null;

        /// <summary>
        /// Builds the authorise URL once. The redirect URI is URL-encoded, and the scope is
        /// pre-encoded with %20 separators.
        /// </summary>
        public OneDriveAuthWindow()
        {
            InitializeComponent();

            string redirectUri = System.Net.WebUtility.UrlEncode(GlobalConst.ONEDRIVE_REDIRECT_URI);
            string scope = "offline_access%20User.Read%20Files.ReadWrite";
            string loginUriString = string.Format(LOGIN_URL,
                GlobalConst.ONEDRIVE_CLIENT_ID,
                redirectUri,
                scope);


            loginUri = new Uri(loginUriString);
        }


        /// <summary>
        /// Shows the sign-in page and polls every 500 ms on a worker thread. The loop ends when the
        /// token response arrives or the window closes. It returns null on cancel, and otherwise
        /// the parsed token JSON, which may be an error body, or the error the redirect carried. The
        /// token request is repeated on each tick until a non-null result comes back.
        /// </summary>
        public async Task<Dictionary<string, object>> AuthorizeAsync()
        {
            Dictionary<string, object> authResults = null;
            WebView.Source = loginUri;
            WebView.Visibility = Visibility.Visible;
            await Task.Run(async () =>
            {
                while (true)
                {
                    if (canceled)
                    {
                        break;
                    }

                    if (null != authorizationCode)
                    {
                        authResults = await RetrieveAccessToken();
                    }
                    else if (null != redirectError)
                    {
                        authResults = redirectError;
                    }

                    if (authResults != null)
                    {
                        ThreadUtil.RunOnMainThread(()=>
                        {
                            this.Close();
                        });
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
            });
            return authResults;
        }

        private void AuthWindow_Closing(object sender, CancelEventArgs e)
        {
            DateTime toDate = DateTime.Now;
            DateTime fromDate = DateTime.Now.AddHours(-1);
            // Clears cookies set in the last hour, so the next sign-in does not reuse this
            // session.
            WebView.CoreWebView2?.Profile.ClearBrowsingDataAsync(Microsoft.Web.WebView2.Core.CoreWebView2BrowsingDataKinds.Cookies, fromDate, toDate);
            // This flag ends the polling loop, and AuthorizeAsync then returns null.
            canceled = true;
        }

        private void WebView_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            string addressAbsoluteString = e.Uri;
            // The redirect is caught as navigation starts, so the code is taken before the page
            // loads. If the query has no "code" parameter, its error (e.g. consent declined) goes
            // to the polling loop as the result.
            if (addressAbsoluteString.StartsWith(GlobalConst.ONEDRIVE_REDIRECT_URI))
            {
                Uri uri = new Uri(addressAbsoluteString);
                string query = uri.Query;
                var queries = HttpUtility.ParseQueryString(query);
                authorizationCode = queries.Get("code");
                if (authorizationCode == null)
                {
                    redirectError = new Dictionary<string, object> { { "error", queries.Get("error") }, { "error_description", queries.Get("error_description") ?? queries.Get("error") } };
                }
                WebView.Visibility = Visibility.Collapsed;
                BusyIndicator.IsActive = true;
            }
        }

        private void WebView_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Trades the authorisation code for tokens. The redirect_uri and scope must match the ones
        /// in the authorise request. The response body is parsed whatever the HTTP status.
        /// </summary>
        private async Task<Dictionary<string, object>> RetrieveAccessToken()
        {
            Dictionary<string, object> auth_results = new Dictionary<string, object>();
            using HttpClient client = new HttpClient();
            FormUrlEncodedContent formEncoded = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                {"client_id", GlobalConst.ONEDRIVE_CLIENT_ID},
                {"scope", "offline_access User.Read Files.ReadWrite"},
                {"code", authorizationCode},
                {"redirect_uri", GlobalConst.ONEDRIVE_REDIRECT_URI},
                {"grant_type", "authorization_code"},
            });

            using (HttpResponseMessage response = await client.PostAsync(ACCESS_TOKEN_URL, formEncoded))
            {
                auth_results = JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            }

            return auth_results;
        }
    }
}
