/*
 * Asks the server to email a password-reset link to an address the user enters, or to a fixed
 * address supplied before the window loads. Clicking send checks the address locally, then posts
 * it together with the current UI language. Afterwards it shows a success message, the server's
 * own message or a generic failure. The window stays open only when the local check fails, and
 * closes after any request attempt, including one that throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Tallenia.Utils;

namespace Tallenia.Purchase
{
    /// <summary>
    /// ResetPasswordWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ResetPasswordWindow : Window
    {
        /// <summary>
        /// When non-empty, Window_Loaded puts it in the text box as read-only and moves focus to
        /// the send button.
        /// </summary>
        public string InitFixEmailAddress { get; set; }

        public ResetPasswordWindow()
        {
            InitializeComponent();
            // Both note strings are shown by default; with a fixed address, Window_Loaded keeps
            // only the second.
            this.notesLabel.Text = LocalizationUtil.GetString("account_password_reset_note1")
                + LocalizationUtil.GetString("account_password_reset_note2");

            emailTextBox.Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if(!CommonUtil.IsEmpty(InitFixEmailAddress)) {
                emailTextBox.Text = InitFixEmailAddress;
                emailTextBox.IsReadOnly = true;
                this.notesLabel.Text = LocalizationUtil.GetString("account_password_reset_note2");
                sendmail.Focus();
            }
        }

        /// <summary>
        /// The early returns still run the finally block, so the busy indicator is cleared, and
        /// inputValid keeps the window open for correction.
        /// </summary>
        private async void sendmail_Click(object sender, RoutedEventArgs e)
        {
            bool inputValid = true;
            try
            {
                BusyIndicator.IsActive = true;

                string email = emailTextBox.Text;

                if (CommonUtil.IsEmpty(email))
                {
                    CommonUtil.ShowError(LocalizationUtil.GetString("account_email_format_error"));
                    emailTextBox.Focus();
                    inputValid = false;
                    return;
                }
                // Empty and malformed input give the same message; a malformed address is also
                // selected so it can be retyped.
                if (!CommonUtil.IsValidEmailAddress(email))
                {
                    CommonUtil.ShowError(LocalizationUtil.GetString("account_email_format_error"));
                    emailTextBox.Select(0, emailTextBox.Text.Length);
                    emailTextBox.Focus();
                    inputValid = false;
                    return;
                }

                // Send the reset password email
                string current_language = LocalizationUtil.GetCurrentLanguage();

                Dictionary<string, string> param = new()
                {
                    { "upnn", email },
                    { "locale", current_language}
                };

                // The await resumes on the UI thread, so the message boxes and the Close call
                // below run there.
                string response = await WebServiceUtil.SendRequest("/ws/sendresetmail", param);

                Response.SimpleResp resp = Response.SimpleResp.FromJson(response);
                // Precedence: success text, then the server's errorMessage if present, then the
                // local failure text.
                if (resp.succ)
                {
                    CommonUtil.ShowInfo(LocalizationUtil.GetString("account_email_send_succ"));
                }
                else if(resp.errorMessage != null)
                {
                    CommonUtil.ShowInfo(resp.errorMessage);
                }
                else
                {
                    CommonUtil.ShowInfo(LocalizationUtil.GetString("mail_failed_to_send"));
                }
            }
            catch (Exception ex)
            {
                // Network or parse failures show the exception text, and the window still closes
                // because inputValid stays true.
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                BusyIndicator.IsActive = false;
                if (inputValid)
                    this.Close();
            }


        }
    }
}
