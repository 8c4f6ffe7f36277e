/*
 * A WPF window that runs a browser sign-in and hands back the code from the redirect. GetAuthCode
 * navigates to the sign-in page, then polls AuthCode every 200 ms on a background task until it is
 * set or the token is cancelled. WebView_Navigating catches the redirect, reads "code" from its
 * query and closes the window. Closing without a code stores the "Cancelled" marker, which
 * GetAuthCode returns as an empty string.
 */
using Tallenia.Utils;
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Interaction logic for BoxAuthWindow.xaml
    /// </summary>
    public partial class BoxAuthWindow : Window
    {
        private Uri _redirectUri;
        private CancellationToken _cancelToken;
        public BoxAuthWindow()
        {
            InitializeComponent();
        }
        public string AuthCode { get; private set; }
        public async System.Threading.Tasks.Task<string> GetAuthCode(Uri authUri, Uri redirectUri, CancellationToken cancelToken)
        {

            _cancelToken = cancelToken;
            _redirectUri = redirectUri;
            WebView.Navigate(authUri);
            WebView.Visibility = Visibility.Visible;
            // The polling loop treats "" as still waiting, so this reset must come before the
            // wait.
            AuthCode = "";
            await System.Threading.Tasks.Task.Run(
                () =>
                {
                    // If the token is cancelled first, AuthCode is still "" and that is what gets
                    // returned.
                    while (AuthCode.Equals("") && !cancelToken.IsCancellationRequested)
                    {
                        Thread.Sleep(200);
                    }
                }
                );
            if (AuthCode.Equals("Cancelled"))
            {
                return "";
            }
            return AuthCode;
        }

        private void AuthWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AuthCode))
            {
                AuthCode = "Cancelled"; // cancel the authentication
            }
        }

        private void WebView_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Once cancelled, redirects are no longer intercepted.
            if (_cancelToken.IsCancellationRequested) { return; }
            if (e.Uri.Host.Equals(_redirectUri.Host))
            {
                e.Cancel = true;
                System.Collections.Generic.IDictionary<string, string> queryParams
                    = new System.Collections.Generic.Dictionary<string, string>();
                // Query keeps its leading '?', so "?code=abc&state=x" splits to ["",
                // "code=abc&state=x"] and the last piece holds the pairs.
                string[] urlParams = e.Uri.Query.Split('?');
                foreach (string param in urlParams[urlParams.Length - 1].Split('&'))
                {
                    string[] keyValue = param.Split('=');
                    // A pair such as "a=b=c" is skipped, and a repeated key keeps its last value.
                    if (keyValue.Length == 2)
                    {
                        queryParams[keyValue[0]] = keyValue[1];
                    }
                }

                string code;
                AuthCode = queryParams.TryGetValue("code", out code) ? code : "Cancelled";
                Close();
            }
        }

        private void WebView_LoadCompleted(object sender, NavigationEventArgs e)
        {
            StringBuilder strb = new StringBuilder();
            // Hides the loaded page's scrollbars.
            strb.Append("document.body.style.overflow ='hidden'");
            ((WebBrowser)sender).InvokeScript("execScript", strb.ToString(), "JavaScript");
        }
    }
}
