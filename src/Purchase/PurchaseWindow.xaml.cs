/*
 * Shows Store prices for the monthly, yearly and lifetime products and runs purchases and restores
 * through StorePurchase. Window_Loaded fills the price labels, then checks that the web service
 * answers and stores the result in isServerReachable, which every purchase and restore handler
 * checks first. A successful purchase or restore sets the member level to 2 locally, refreshes the
 * account display and closes the window. Other outcomes show a message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Windows.Services.Store;
using Tallenia.Utils;
using Tallenia.DAO;
using System.Diagnostics;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace Tallenia.Purchase
{
    /// <summary>
    /// PurchaseWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PurchaseWindow : Window
    {
        /// <summary>
        /// Set once in Window_Loaded. While it is false, including before loading finishes,
        /// purchase and restore clicks return without doing anything.
        /// </summary>
        private bool isServerReachable = false;

        public PurchaseWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowLoading();
            // The store name is formatted into the localized notices.
            Notice2TextBlock.Text = String.Format(LocalizationUtil.GetString("subscription_notice2"), "Microsoft Store");
            Notice4TextBlock.Text = String.Format(LocalizationUtil.GetString("subscription_notice4"), "Microsoft Store");
            StorePurchase sp = new StorePurchase();
            // Products are queried one after another; a null product leaves its label unchanged.
            StoreProduct monthlyProduct = await sp.QueryProductAsync(PurchaseUtil.GetMonthlySubscriptionID());
            if (monthlyProduct != null)
            {
                // The price shown comes from the last SKU in the product's list.
                StoreSku sku = monthlyProduct.Skus.Last<StoreSku>();
                MonthlyLabel.Content = string.Format("{0} / {1}", sku.Price.FormattedBasePrice, LocalizationUtil.GetString("subscription_month"));
            }
            StoreProduct yearlyProduct = await sp.QueryProductAsync(PurchaseUtil.GetYearlySubscriptionID());
            if (yearlyProduct != null)
            {
                StoreSku sku = yearlyProduct.Skus.Last<StoreSku>();
                YearlyLabel.Content = string.Format("{0} / {1}", sku.Price.FormattedBasePrice, LocalizationUtil.GetString("subscription_year"));
            }
            StoreProduct lifeProduct = await sp.QueryProductAsync(PurchaseUtil.GetLifetimeProductID());
            if (lifeProduct != null)
            {
                StoreSku sku = lifeProduct.Skus.Last<StoreSku>();
                LifetimeLabel.Content = sku.Price.FormattedBasePrice;
            }
            isServerReachable = await TestServerReachablity();
            HideLoading();
            // Only a missing monthly or yearly product raises an error here; a missing lifetime
            // product does not. When running as a package, the Store's own message is preferred;
            // otherwise the user is told to buy from the Store. This can follow the reachability
            // error already shown.
            if (monthlyProduct == null || yearlyProduct == null)
            {
                var helper = new DesktopBridgeHelper();
                if (helper.IsRunningAsUwp())
                {
                    if (CommonUtil.IsNotEmpty(sp.ErrorMessage))
                    {
                        CommonUtil.ShowError(sp.ErrorMessage);
                    }
                    else
                    {
                        CommonUtil.ShowError(LocalizationUtil.GetString("product_not_available"));
                    }
                }
                else
                {
                    CommonUtil.ShowError(LocalizationUtil.GetString("purchase_from_store"));
                }
            }
        }

        /// <summary>
        /// The three purchase handlers differ only in the product ID. Each creates a new
        /// StorePurchase, so the ErrorMessage passed on comes from that instance.
        /// </summary>
        private async void MonthlyButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isServerReachable)
            {
                return;
            }
            ShowLoading();
            StorePurchase sp = new StorePurchase();
            StorePurchaseStatus purchaseStatus = await sp.PurchaseItemAsync(PurchaseUtil.GetMonthlySubscriptionID());
            HideLoading();
            HandlePurchaseResult(purchaseStatus, sp.ErrorMessage);
        }

        private async void YearlyButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isServerReachable)
            {
                return;
            }
            ShowLoading();
            StorePurchase sp = new StorePurchase();
            StorePurchaseStatus purchaseStatus = await sp.PurchaseItemAsync(PurchaseUtil.GetYearlySubscriptionID());
            HideLoading();
            HandlePurchaseResult(purchaseStatus, sp.ErrorMessage);
        }

        private async void LifetimeButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isServerReachable)
            {
                return;
            }
            ShowLoading();
            StorePurchase sp = new StorePurchase();
            StorePurchaseStatus purchaseStatus = await sp.PurchaseItemAsync(PurchaseUtil.GetLifetimeProductID());
            HideLoading();
            HandlePurchaseResult(purchaseStatus, sp.ErrorMessage);
        }

        private async void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isServerReachable)
            {
                return;
            }
            ShowLoading();
            StorePurchase sp = new StorePurchase();
            // Restore checks lifetime, then monthly, then yearly, and stops at the first
            // AlreadyPurchased. The status handled is the one from the last product tried. For
            // example, with only a yearly subscription the first two calls return another status
            // and the third returns AlreadyPurchased.
            StorePurchaseStatus ret = await sp.RestorePurchases(PurchaseUtil.GetLifetimeProductID());
            if (ret != StorePurchaseStatus.AlreadyPurchased)
            {
                ret = await sp.RestorePurchases(PurchaseUtil.GetMonthlySubscriptionID());
            }
            if (ret != StorePurchaseStatus.AlreadyPurchased)
            {
                ret = await sp.RestorePurchases(PurchaseUtil.GetYearlySubscriptionID());
            }
            HideLoading();
            HandleRestoreResult(ret, sp.ErrorMessage);
        }

        private void PrivacyButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CommonUtil.GetWebsite() + "/tallenia/privacy.html") { UseShellExecute = true });
        }

        private void TermsButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CommonUtil.GetWebsite() + "/tallenia/terms.html") { UseShellExecute = true });
        }

        private void ContactButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the default mail client addressed to the support address.
            Process.Start(new ProcessStartInfo(string.Format("mailto:{0}", GlobalConst.SUPPORT_EMAIL)) { UseShellExecute = true });
        }

        /// <summary>
        /// Only Succeeded grants membership, and level 2 is written locally without a server call.
        /// NotPurchased falls back to the localized cancelled message when the Store gave none. Any
        /// status not listed, such as AlreadyPurchased, is ignored.
        /// </summary>
        private void HandlePurchaseResult(StorePurchaseStatus status, string errorMessage)
        {
            switch (status)
            {
                case StorePurchaseStatus.Succeeded:
                    SettingsInDB.Default.TalleniaMemberLevel = 2;
                    AccountUtil.RefreshAccountDisplay();
                    Close();
                    break;
                case StorePurchaseStatus.NotPurchased:
                    if (CommonUtil.IsEmpty(errorMessage))
                    {
                        errorMessage = LocalizationUtil.GetString("purchase_cancelled");
                    }
                    CommonUtil.ShowError(errorMessage);
                    break;
                case StorePurchaseStatus.NetworkError:
                case StorePurchaseStatus.ServerError:
                    if (CommonUtil.IsNotEmpty(errorMessage))
                    {
                        CommonUtil.ShowError(errorMessage);
                    }
                    else
                    {
                        CommonUtil.ShowError("Unexpected error!");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Works like HandlePurchaseResult but grants membership on AlreadyPurchased, the status
        /// the restore loop waits for. Here Succeeded falls to the default case and does nothing.
        /// </summary>
        private void HandleRestoreResult(StorePurchaseStatus status, string errorMessage)
        {
            switch (status)
            {
                case StorePurchaseStatus.AlreadyPurchased:
                    SettingsInDB.Default.TalleniaMemberLevel = 2;
                    AccountUtil.RefreshAccountDisplay();
                    Close();
                    break;
                case StorePurchaseStatus.NotPurchased:
                    if (CommonUtil.IsEmpty(errorMessage))
                    {
                        errorMessage = LocalizationUtil.GetString("purchase_cancelled");
                    }
                    CommonUtil.ShowError(errorMessage);
                    break;
                case StorePurchaseStatus.NetworkError:
                case StorePurchaseStatus.ServerError:
                    if (CommonUtil.IsNotEmpty(errorMessage))
                    {
                        CommonUtil.ShowError(errorMessage);
                    }
                    else
                    {
                        CommonUtil.ShowError("Unexpected error!");
                    }
                    break;
                default:
                    break;
            }
        }

        public void ShowLoading()
        {
            BusyIndicator.IsActive = true;
        }

        public void HideLoading()
        {
            BusyIndicator.IsActive = false;
        }

        /// <summary>
        /// Posts the account id to the product list endpoint. Only the presence of a top-level
        /// "successful" key counts, whatever its value. A failed request, JSON that cannot be
        /// parsed or a response without the key counts as unreachable, and the error is shown here
        /// before returning false.
        /// </summary>
        private async Task<bool> TestServerReachablity()
        {
            bool reachable = false;
            long accountId = SettingsInDB.Default.TalleniaAccountId;
            var nvc = new Dictionary<string, string>
            {
                { "account_id", accountId.ToString() }
            };
            try
            {
                var t = await WebServiceUtil.SendRequest("/ws/payment/list_products", nvc);
                Dictionary<string, object> obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(t);
                if (obj != null && obj.ContainsKey("successful"))
                {
                    reachable = true;
                }
            }
            catch (Exception)
            {
            }
            if (!reachable)
            {
                CommonUtil.ShowError(LocalizationUtil.GetString("serverfolder_diagnose_pingfailed"));
            }
            return reachable;
        }
    }
}
