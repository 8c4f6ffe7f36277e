using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Common answer of the account service: outcome, error, and the account's member level.
    /// </summary>
    public class SimpleResp
    {
        public bool succ;
        public string errorMessage;
        public int errorCode;
        public int memberLevel;
        public long expireAt;
        public string email;

        public static SimpleResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<SimpleResp>(json);
        }
    }
}
