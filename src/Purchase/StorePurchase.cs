/*
 * Sells and restores Store add-ons for the signed-in account and reports each outcome to the app's
 * own web service. A purchase finds the product among the app's associated Store products and
 * shows the Store purchase dialog. On success it gets a service token from the web service,
 * exchanges that token through the StoreContext for a customer purchase or collections ID, keeps
 * the ID in settings and posts it to save_license. A restore first looks for an active add-on
 * license, then runs the same token and ID exchange against restore_license. Failures surface
 * through ErrorMessage, which every method shares and none clears.
 */
using Newtonsoft.Json;
using Tallenia.DAO;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace Tallenia.Purchase
{
    public class StorePurchase
    {
        /// <summary>
        /// Resource identifiers sent to the web service when a token is requested. The collections
        /// one is used for products PurchaseUtil marks as one-off charges, and the purchase one for
        /// all others.
        /// </summary>
        private const string PURCHASE_RESOURCE_URI = "https://onestore.microsoft.com/b2b/keys/create/purchase";
        private const string COLLECTIONS_RESOURCE_URI = "https://onestore.microsoft.com/b2b/keys/create/collections";

        private StoreContext storeContext;

        public StorePurchase()
        {
            storeContext = StoreContext.GetDefault();
            // Attaching the context to the process's main window handle gives Store UI, such as
            // the dialog from RequestPurchaseAsync, an owner window in a desktop app.
            WinRT.Interop.InitializeWithWindow.Initialize(storeContext, Process.GetCurrentProcess().MainWindowHandle);
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// A product missing from the query is reported as ServerError with a localized message,
        /// replacing any text the query set. Otherwise the status of the Store dialog is returned.
        /// </summary>
        public async Task<StorePurchaseStatus> PurchaseItemAsync(string productId)
        {
            StoreProduct product = await QueryProductAsync(productId);
            if (product == null)
            {
                ErrorMessage = LocalizationUtil.GetString("product_not_available");
                return StorePurchaseStatus.ServerError;
            }
            return await PromptUserToPurchaseAsync(product);
        }

        public async Task<StoreProduct> QueryProductAsync(string productId)
        {
            string[] productKinds = { "Consumable", "Durable", "UnmanagedConsumable", "Subscription" };
            StoreProductQueryResult queryResult = await storeContext.GetAssociatedStoreProductsAsync(productKinds);
            StoreProduct product = null;
            // A query error also leaves product null, so callers get the same result as for an
            // unknown ID; only ErrorMessage tells the two cases apart.
            if (queryResult.ExtendedError != null)
            {
                ErrorMessage = queryResult.ExtendedError.Message;
            }
            else
            {
                foreach (KeyValuePair<string, StoreProduct> item in queryResult.Products)
                {
                    StoreProduct candidate = item.Value;
                    // The loop does not stop at a match, so if several entries share a StoreId,
                    // the last one wins.
                    if (candidate.StoreId == productId)
                    {
                        product = candidate;
                    }
                }
            }
            return product;
        }

        /// <summary>
        /// Returns AlreadyPurchased only when an active add-on license exists and the server also
        /// confirms the restore. Every other path returns NotPurchased.
        /// </summary>
        public async Task<StorePurchaseStatus> RestorePurchases(string productId)
        {
            StorePurchaseStatus status = StorePurchaseStatus.NotPurchased;
            if (await CheckLicenseAsync(productId))
            {
                if (await RestoreLicense(productId))
                {
                    status = StorePurchaseStatus.AlreadyPurchased;
                }
            }
            // ErrorMessage is not reset here, so text left by an earlier call on this instance
            // also blocks the generic message.
            if (status == StorePurchaseStatus.NotPurchased && CommonUtil.IsEmpty(ErrorMessage))
            {
                ErrorMessage = LocalizationUtil.GetString("purchase_not_restored");
            }
            return status;
        }

        private async Task<bool> CheckLicenseAsync(string productId)
        {
            StoreAppLicense appLicense = await storeContext.GetAppLicenseAsync();
            foreach (KeyValuePair<string, StoreLicense> item in appLicense.AddOnLicenses)
            {
                StoreLicense license = item.Value;
                // A prefix match accepts any SKU ID that begins with productId, not only an exact
                // match. Inactive licenses are skipped.
                if (license.SkuStoreId.StartsWith(productId) && license.IsActive)
                {
                    return true;
                }
            }
            return false;
        }

        private async Task<StorePurchaseStatus> PromptUserToPurchaseAsync(StoreProduct storeProduct)
        {
            StorePurchaseResult result = await storeProduct.RequestPurchaseAsync();
            // The bool returned by SaveLicense is not checked, so Succeeded is passed back even
            // when the server record was not saved.
            if (result.Status == StorePurchaseStatus.Succeeded)
            {
                await SaveLicense(storeProduct);
            }
            else if (result.ExtendedError != null)
            {
                ErrorMessage = result.ExtendedError.Message;
            }
            else
            {
                ErrorMessage = LocalizationUtil.GetString("purchase_failure");
            }
            return result.Status;
        }

        /// <summary>
        /// Returns true only when a token, a non-empty query key and a server reply with successful
        /// set to true are all obtained. Any exception in the request, the parsing or the cast
        /// leaves false.
        /// </summary>
        private async Task<bool> SaveLicense(StoreProduct storeProduct)
        {
            bool successful = false;
            long accountId = SettingsInDB.Default.TalleniaAccountId;
            bool oneOffCharge = PurchaseUtil.IsOneOffChargeProduct(storeProduct.StoreId);
            string serviceToken = oneOffCharge
                ? await RetrieveServiceToken(COLLECTIONS_RESOURCE_URI)
                : await RetrieveServiceToken(PURCHASE_RESOURCE_URI);
            if (CommonUtil.IsNotEmpty(serviceToken))
            {
                string queryKey = oneOffCharge
                    ? await storeContext.GetCustomerCollectionsIdAsync(serviceToken, accountId.ToString())
                    : await storeContext.GetCustomerPurchaseIdAsync(serviceToken, accountId.ToString());
                if (CommonUtil.IsNotEmpty(queryKey))
                {
                    // The key is saved before the server call, so it stays in settings even when
                    // the save_license request fails.
                    Properties.Settings.Default.PurchaseQueryKey = queryKey;
                    Properties.Settings.Default.Save();
                    var parameters = new Dictionary<string, string>
                    {
                        { "account_id", accountId.ToString() },
                        { "purchase_query_key", queryKey },
                        { "one_off_charge", oneOffCharge.ToString() }
                    };
                    try
                    {
                        var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                            await WebServiceUtil.SendRequest("/ws/windows_store/save_license", parameters));
                        // A JSON boolean deserializes into a boxed bool, so this cast works. A
                        // missing key or a non-boolean value throws, and the catch then leaves
                        // false.
                        successful = (bool)response["successful"];
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return successful;
        }

        /// <summary>
        /// Follows the same steps as SaveLicense, keyed by productId. When the server reports
        /// failure, it copies the server's error text into ErrorMessage.
        /// </summary>
        private async Task<bool> RestoreLicense(string productId)
        {
            bool successful = false;
            long accountId = SettingsInDB.Default.TalleniaAccountId;
            bool oneOffCharge = PurchaseUtil.IsOneOffChargeProduct(productId);
            string serviceToken = oneOffCharge
                ? await RetrieveServiceToken(COLLECTIONS_RESOURCE_URI)
                : await RetrieveServiceToken(PURCHASE_RESOURCE_URI);
            if (CommonUtil.IsNotEmpty(serviceToken))
            {
                string queryKey = oneOffCharge
                    ? await storeContext.GetCustomerCollectionsIdAsync(serviceToken, accountId.ToString())
                    : await storeContext.GetCustomerPurchaseIdAsync(serviceToken, accountId.ToString());
                if (CommonUtil.IsNotEmpty(queryKey))
                {
                    Properties.Settings.Default.PurchaseQueryKey = queryKey;
                    Properties.Settings.Default.Save();
                    var parameters = new Dictionary<string, string>
                    {
                        { "account_id", accountId.ToString() },
                        { "purchase_query_key", queryKey },
                        { "one_off_charge", oneOffCharge.ToString() }
                    };
                    try
                    {
                        var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                            await WebServiceUtil.SendRequest("/ws/windows_store/restore_license", parameters));
                        successful = (bool)response["successful"];
                        if (!successful)
                        {
                            // If the reply has no "error" entry, the lookup throws, and
                            // ErrorMessage keeps its previous value.
                            ErrorMessage = (string)response["error"];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return successful;
        }

        /// <summary>
        /// Returns null when the request or parsing throws, or when "azure_token" is missing. An
        /// empty token is returned as is and the reply's "error" text is copied into ErrorMessage;
        /// callers reject both null and empty tokens.
        /// </summary>
        private async Task<string> RetrieveServiceToken(string resourceUri)
        {
            var parameters = new Dictionary<string, string> { { "resource_uri", resourceUri } };
            string token = null;
            try
            {
                var response = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    await WebServiceUtil.SendRequest("/ws/windows_store/azure_ad_token", parameters));
                token = response["azure_token"];
                if (string.IsNullOrEmpty(token))
                {
                    ErrorMessage = response["error"];
                }
            }
            catch (Exception)
            {
            }
            return token;
        }
    }
}
