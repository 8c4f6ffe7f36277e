using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Answer of the WeChat open API's oauth2/access_token.
    /// </summary>
    public class WechatAccessTokenResp
    {
        public string openid;
        public string access_token;

        public static WechatAccessTokenResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<WechatAccessTokenResp>(json);
        }
    }
}
