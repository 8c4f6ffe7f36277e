/*
 * Backs the About window. On load it fills the version label. Each button hands a web page or a
 * prefilled feedback email to the operating system shell, so the default browser or mail client
 * opens it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using ModernWpf.Controls;
using Tallenia.Utils;

namespace Tallenia.About
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
        private void Window_loaded(object sender, RoutedEventArgs e)
        {
            VersionLabel.Content = this.GetAppVersion();
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it,
            // Process.Start tries to run the address as an executable file.
            ProcessStartInfo sInfo = new ProcessStartInfo(CommonUtil.GetWebsite()) { UseShellExecute = true };
            Process.Start(sInfo);
        }
        private void PrivacyButton_Click(object sender, RoutedEventArgs e)
        {
            // The page path carries its own leading slash and is appended to the base address from
            // CommonUtil.GetWebsite.
            ProcessStartInfo sInfo = new ProcessStartInfo(CommonUtil.GetWebsite()+"/tallenia/privacy.html") { UseShellExecute = true };
            Process.Start(sInfo);
        }
        private void TermsButton_Click(object sender, RoutedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo(CommonUtil.GetWebsite()+"/tallenia/terms.html") { UseShellExecute = true };
            Process.Start(sInfo);
        }
        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            // The localized subject template receives the app name as its {0} argument. The body
            // is the app name, a space and the version, such as 2.3.1.
            string title = string.Format(LocalizationUtil.GetString("about_feedback_subject"), LocalizationUtil.GetString("app_name"));
            string content = string.Format("{0} {1}", LocalizationUtil.GetString("app_name"), this.GetAppVersion());
            // The mailto address carries subject and body as query parameters, inserted as they
            // are, and the shell passes it to the default mail client.
            Process.Start(new ProcessStartInfo(string.Format("mailto:{0}?subject={1}&body={2}", GlobalConst.SUPPORT_EMAIL, title, content)) { UseShellExecute = true });
        }
        /// <summary>
        /// Packaged builds take the package version and other builds take the assembly version.
        /// Both show only Major.Minor.Build, for example "2.3.1".
        /// </summary>
        private string GetAppVersion()
        {
            DesktopBridgeHelper helper = new DesktopBridgeHelper();
            if (helper.IsRunningAsUwp())
            {
                // Package.Current can only be read when the process has package identity, which is
                // why the DesktopBridgeHelper check comes first.
                Windows.ApplicationModel.PackageVersion version = Windows.ApplicationModel.Package.Current.Id.Version;
                return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            else
            {
                Version version = Application.ResourceAssembly.GetName().Version;
                return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }

        private void TwitterButton_Click(object sender, RoutedEventArgs e)
        {
            // The social buttons open fixed addresses instead of building them from
            // CommonUtil.GetWebsite.
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.twitter.com/CylarenApps") { UseShellExecute = true };
            Process.Start(sInfo);
        }

        private void FacebookButton_Click(object sender, RoutedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.facebook.com/CylarenApp") { UseShellExecute = true };
            Process.Start(sInfo);
        }
    }
}
