using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// One synced connection: its server id, update tick and, when sent, its encrypted JSON.
    /// </summary>
    public class SyncResp
    {
        public long id;
        public string sid;
        public long uptick;
        public string dt;

        public static SyncResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<SyncResp>(json);
        }
    }
}
