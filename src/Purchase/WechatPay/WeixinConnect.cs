namespace Tallenia.Purchase.WechatPay
{
    /// <summary>
    /// The app's WeChat open-platform credentials (placeholders: the real ones are not part of this source).
    /// </summary>
    public static class WeixinConnect
    {
        public static string appID = "YOUR_WECHAT_APP_ID";
        public static string appSecret = "YOUR_WECHAT_APP_SECRET";
    }
}
