/*
 * A modal dialog that checks the account password before device management or account deletion. It
 * first checks the password's form locally and only then posts the account id and password to
 * /ws/verifypasswd. The dialog closes only on success. An error from the service or the network
 * leaves it open for another try, and the busy state is reset in every case.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Tallenia.DAO;
using Tallenia.Utils;

namespace Tallenia.Purchase
{
    /// <summary>
    /// Asks for the account password and checks it with the account service before device
    /// management or account deletion. The caller reads VerifySucc after ShowDialog.
    /// </summary>
    public partial class VerifyPasswordWindow : Window
    {
        /// <summary>
        /// The private setter means only a successful check in verifyButton_Click can make this
        /// true.
        /// </summary>
        public bool VerifySucc { get; private set; }

        public VerifyPasswordWindow()
        {
            InitializeComponent();
            VerifySucc = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            passwordBox.Focus();
        }

        private async void verifyButton_Click(object sender, RoutedEventArgs e)
        {
            string passwd = passwordBox.Password;
            // A password that fails the local form check is never sent to the service.
            if (!AccountUtil.IsValidePassword(passwd))
            {
                CommonUtil.ShowError("Incorrect password.");
                passwordBox.Focus();
                return;
            }
            try
            {
                BusyIndicator.IsActive = true;
                verifyButton.IsEnabled = false;
                // The account id comes from AccountUtil; the request body is the uid and the typed
                // password.
                var resp = Response.SimpleResp.FromJson(await WebServiceUtil.SendRequest("/ws/verifypasswd",
                    new Dictionary<string, string>
                    {
                        {"uid", AccountUtil.AccountId().ToString()},
                        {"passwd", passwd}
                    }));
                // A wrong password comes back as a service error and is shown to the user. The
                // return leaves the dialog open, and the finally block still re-enables the
                // button.
                if (AccountUtil.hasError(resp))
                {
                    AccountUtil.ShowError(resp);
                    return;
                }
                // This is set before Close, so the caller reads true once ShowDialog returns.
                VerifySucc = true;
                Close();
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                // Runs on success, on service error and on exception alike, so the button is never
                // left disabled.
                BusyIndicator.IsActive = false;
                verifyButton.IsEnabled = true;
            }
        }

        private void forgotPassword_Click(object sender, RoutedEventArgs e)
        {
            // The reset mail goes to the signed-in account's address.
            var rwindow = new ResetPasswordWindow
            {
                Owner = this,
                InitFixEmailAddress = SettingsInDB.Default.TalleniaAccountEmail
            };
            rwindow.ShowDialog();
        }
    }
}
