/*
 * Lists the devices signed in to the current account and lets the user revoke one. On load,
 * LoadDevices fetches the list from the web service, fills each device's display fields through
 * LoginAppToString and ThumbLink, and rebinds the list view. A revoke posts the device's token id
 * and reloads the list on success. Failures close the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Tallenia.Utils;
using Tallenia.Purchase.Response;
using System.Windows.Controls;

namespace Tallenia.Purchase
{
    public partial class ManageDeviceWindow : Window
    {
        /// <summary>
        /// Starts as an empty array so the list view has a source before the first load finishes;
        /// it is replaced by the server's list afterwards.
        /// </summary>
        private IEnumerable<LoginDevice> devs = new LoginDevice[0];

        public ManageDeviceWindow()
        {
            InitializeComponent();
            listview.ItemsSource = devs;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadDevices();
        }

        /// <summary>
        /// Declared async void because event handlers call it without awaiting it. An unsuccessful
        /// response triggers an account status check and closes the window instead of showing the
        /// list.
        /// </summary>
        private async void LoadDevices()
        {
            try
            {
                BusyIndicator.IsActive = true;
                long accountId = AccountUtil.AccountId();
                var nvc = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "uid", accountId.ToString() }
                };
                var t = await WebServiceUtil.SendRequest("/ws/logindevices", nvc);
                LoginDeviceArrayResp resp = LoginDeviceArrayResp.FromJson(t);
                if (!resp.succ)
                {
                    await AccountUtil.ValidateAccountStatus();
                    Close();
                    return;
                }
                // Display values are computed once here. For example, loginApp "OFIOS" gives "iOS"
                // and the mobile icon, and the login time is shown in the current culture's short
                // date pattern "d".
                foreach (var d in resp.devices)
                {
                    string s = d.hostName;
                    d.HostNameDisplay = s;
                    d.LoginSystemDisplay = LoginAppToString(d.loginApp);
                    d.ThumbLinkDisplay = ThumbLink(d.loginApp);
                    d.LoginTimeDisplay = DateTimeUtil.DateTimeFromJavaTick(d.loginTime).ToString("d");
                }
                devs = resp.devices;
                // ItemsSource is reassigned instead of changing the old collection, so the view
                // picks up the new list.
                listview.ItemsSource = devs;
            }
            catch (Exception ex)
            {
                CommonUtil.ShowError(ex.Message);
                Close();
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
            return;
        }

        /// <summary>
        /// Codes not listed, including null, are returned unchanged.
        /// </summary>
        private string LoginAppToString(string app)
        {
            string loginApp = app;
            switch (app)
            {
                case "OFWIN":
                    loginApp = "Windows";
                    break;
                case "OFIOS":
                    loginApp = "iOS";
                    break;
                case "OFMAC":
                    loginApp = "macOS";
                    break;
                case "OFANDROID":
                    loginApp = "Android";
                    break;
                case "OFTVOS":
                    loginApp = "tvOS";
                    break;
            }
            return loginApp;
        }

        /// <summary>
        /// Pack URIs of icons in the Tallenia assembly. iOS and Android share the mobile icon, and
        /// any other code, including null, gets the local icon.
        /// </summary>
        private string ThumbLink(string app)
        {
            string st;
            switch (app)
            {
                case "OFWIN":
                    st = "/Tallenia;component/Resources/Images/conn/windows_small.png";
                    break;
                case "OFIOS":
                    st = "/Tallenia;component/Resources/Images/conn/mobile_small.png";
                    break;
                case "OFMAC":
                    st = "/Tallenia;component/Resources/Images/conn/macos_small.png";
                    break;
                case "OFANDROID":
                    st = "/Tallenia;component/Resources/Images/conn/mobile_small.png";
                    break;
                case "OFTVOS":
                    st = "/Tallenia;component/Resources/Images/conn/tvos_small.png";
                    break;
                default:
                    st = "/Tallenia;component/Resources/Images/conn/local_small.png";
                    break;
            }
            return st;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button sits in a list row, so its DataContext is that row's LoginDevice.
            LoginDevice device = ((sender as Button).DataContext as LoginDevice);
            try
            {
                BusyIndicator.IsActive = true;
                var nvc = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "tokenid", device.tokenId.ToString() }
                };
                var t = await WebServiceUtil.SendRequest("/ws/revokedev", nvc);
                SimpleResp resp = SimpleResp.FromJson(t);
                if (resp.succ)
                {
                    // On success the whole list is fetched again instead of removing the row
                    // locally, so the view matches the server.
                    LoadDevices();
                }
                else
                {
                    CommonUtil.ShowError(resp.errorMessage);
                }
            }
            catch (Exception ex)
            {
                CommonUtil.ShowError(ex.Message);
                Close();
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
            return;
        }
    }
}
