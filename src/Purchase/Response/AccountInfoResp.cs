using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Answer of /ws/loadaccountinfo: display name and the linked third-party accounts.
    /// </summary>
    public class AccountInfoResp : SimpleResp
    {
        public string dispName;
        public bool connectedGoogle;
        public bool connectedApple;
        public bool connectedWeixin;
        public bool withoutPasswd;

        public static new AccountInfoResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<AccountInfoResp>(json);
        }
    }
}
