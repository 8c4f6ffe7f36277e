using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Answer of a sign-in or account link: the session tokens and the account id.
    /// </summary>
    public class LoginResp : SimpleResp
    {
        public string accessToken;
        public long accessTokenExpiredAt;
        public string refreshToken;
        public long refreshTokenExpiredAt;
        public long uid;

        public static new LoginResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<LoginResp>(json);
        }
    }
}
