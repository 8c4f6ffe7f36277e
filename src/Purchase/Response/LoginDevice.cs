using Newtonsoft.Json;

namespace Tallenia.Purchase.Response
{
    /// <summary>
    /// One signed-in device. The service fills the fields; ManageDeviceWindow fills the display
    /// properties its list binds to.
    /// </summary>
    public class LoginDevice
    {
        public string hostName;
        public string loginApp;
        public long loginTime;
        public long tokenId;

        [JsonIgnore]
        public string HostNameDisplay { get; set; }
        [JsonIgnore]
        public string LoginSystemDisplay { get; set; }
        [JsonIgnore]
        public string ThumbLinkDisplay { get; set; }
        [JsonIgnore]
        public string LoginTimeDisplay { get; set; }

        public static LoginDevice FromJson(string json)
        {
            return JsonConvert.DeserializeObject<LoginDevice>(json);
        }
    }
}
