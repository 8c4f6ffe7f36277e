/*
 * Static helpers for membership state, for opening the purchase flow, and for Store product IDs,
 * which differ between the CN package and other packages.
 */
using System.Windows;
using Tallenia.DAO;
using Tallenia.Servers;
using Tallenia.Utils;

namespace Tallenia.Purchase
{
    public class PurchaseUtil
    {
        /// <summary>
        /// Any member level other than zero counts as purchased.
        /// </summary>
        public static bool IsPurchased()
        {
            if (AccountUtil.MemberLevel() == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// An account that has not signed in gets the login dialog instead. The purchase window
        /// does not open after it, so the user must start the purchase again.
        /// </summary>
        public static void ShowPurchaseWindow(Window parentWindow)
        {
            if (!AccountUtil.HasLogin())
            {
                LoginWindow login = new LoginWindow
                {
                    Owner = parentWindow
                };
                login.ShowDialog();
                return;
            }

            PurchaseWindow pw = new PurchaseWindow
            {
                Owner = parentWindow
            };
            pw.ShowDialog();
        }

        public static string GetMonthlySubscriptionID()
        {
            if (GlobalConst.CNPackage)
            {
                return "9PJR2TWZF66B";
            }
            return "9NNSKM7K8JKV";
        }

        public static string GetYearlySubscriptionID()
        {
            if (GlobalConst.CNPackage)
            {
                return "9N8GG83JGVD5";
            }
            return "9N83LVX7ZTNR";
        }

        public static string GetLifetimeProductID()
        {
            if (GlobalConst.CNPackage)
            {
                return "9PC9NP38LCN3";
            }
            return "9MZXB0RL29WS";
        }

        /// <summary>
        /// Only the lifetime product is a one-off charge; both subscription IDs return false.
        /// </summary>
        public static bool IsOneOffChargeProduct(string productID)
        {
            bool ret = false;
            if (productID == PurchaseUtil.GetLifetimeProductID())
            {
                ret = true;
            }
            return ret;
        }
    }
}
