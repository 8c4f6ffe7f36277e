using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Answer of /ws/synccheck and /ws/syncconn: the account's synced connections and the tick of
    /// their last change.
    /// </summary>
    public class SyncConnResp
    {
        public bool succ;
        public string errmsg;
        public long connSyncTick;
        public SyncResp[] list;

        public static SyncConnResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<SyncConnResp>(json);
        }
    }
}
