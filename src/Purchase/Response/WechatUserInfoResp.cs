using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Answer of the WeChat open API's userinfo.
    /// </summary>
    public class WechatUserInfoResp
    {
        public string nickname;
        public string unionid;

        public static WechatUserInfoResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<WechatUserInfoResp>(json);
        }
    }
}
