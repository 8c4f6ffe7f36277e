/*
 * A modal credential prompt that edits the ServerInfo given to its constructor in place. The
 * fields start from its stored user name and password. Login writes them back and closes with
 * DialogResult true, and Cancel closes with false. The caller reads NeedRememberAccount after the
 * dialog closes.
 */
using Tallenia.DAO.Model;
using System.Windows;

namespace Tallenia.FolderList
{
    /// <summary>
    /// LoginDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoginDialog : Window
    {
        private ServerInfo si;

        public LoginDialog()
        {
            InitializeComponent();
        }

        public LoginDialog(Window? window,ServerInfo serverInfo) : this()
        {
            if(window != null)
            {
                Owner = window;
            }
            si = serverInfo;
            if (serverInfo.UserName != null)
            {
                UserNameField.Text = serverInfo.UserName;
            }
            if (serverInfo.Password != null)
            {
                PasswordField.Password = serverInfo.Password;
            }
        }

        public bool NeedRememberAccount()
        {
            // IsChecked is nullable, so an indeterminate box counts as unchecked.
            return RememberCheckBox.IsChecked == true;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            si.UserName = UserNameField.Text;
            // Writes straight into the caller's ServerInfo object, so the caller sees the new
            // credentials without copying them.
            si.Password = PasswordField.Password;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
