using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// Answer of /ws/logindevices: the devices signed in to the account.
    /// </summary>
    public class LoginDeviceArrayResp
    {
        public bool succ;
        public string errorMessage;
        public LoginDevice[] devices;

        public static LoginDeviceArrayResp FromJson(string json)
        {
            return JsonConvert.DeserializeObject<LoginDeviceArrayResp>(json);
        }
    }
}
