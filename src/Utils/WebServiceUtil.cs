using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Tallenia.DAO;
using Tallenia.Exceptions;

namespace Tallenia.Utils
{
    /// <summary>
    /// Calls the account web service (the /ws/* paths) and plain GET APIs.
    /// </summary>
    public static class WebServiceUtil
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The account service: the vendor's, or the local stand-in when TalleniaUseLocalServer is set.
        /// </summary>
        private static string Endpoint()
        {
            return SettingsInDB.Default.TalleniaUseLocalServer ? GlobalConst.TalleniaLocalEndpoint : GlobalConst.TalleniaEndpoint;
        }

        /// <summary>
        /// Posts the form to the service path and returns the body. The stored session (access token
        /// and device id) is added unless the call passes its own. Throws on a network failure or an
        /// error status, and AccessDeniedException when the service answers 401/403 (session rejected).
        /// </summary>
        public static async Task<string> SendRequest(string path, Dictionary<string, string> form)
        {
            var fields = new Dictionary<string, string>(form);
            if (!fields.ContainsKey("acctoken"))
            {
                fields["acctoken"] = SettingsInDB.Default.TalleniaAccessToken;
            }
            if (!fields.ContainsKey("devid"))
            {
                fields["devid"] = SettingsInDB.Default.TalleniaDeviceId;
            }
            using (var response = await client.PostAsync(Endpoint() + path, new FormUrlEncodedContent(fields)))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessDeniedException("The account service rejected the session, please sign in again.");
                }
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        public static async Task<string> SendGetRequest(string url)
        {
            return await client.GetStringAsync(url);
        }

        /// <summary>
        /// The 8-character ASCII key (DES key and IV of connection sync) for a seed: the first 8 hex
        /// digits of the seed's SHA-256.
        /// </summary>
        public static string generateKey8(string seed)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed ?? ""));
                return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
            }
        }
    }
}
