/*
 * Completes a WeChat OAuth login in two requests. The first exchanges an authorization code for an
 * access token and openid, and the second uses them to fetch the user's nickname and unionid. The
 * outcome comes back as a UserInfo, either success with both values or failure with an error
 * message.
 */
using Tallenia.Purchase.WechatPay;
using Tallenia.Purchase.Response;
using Tallenia.Utils;
using System;
using System.Threading.Tasks;
using System.Web;
using static Tallenia.Purchase.WeixinLogin;

namespace Tallenia.Purchase
{
    public class WeixinLogin
    {
        /// <summary>
        /// The name and ID constructor always marks success. The other one sets the flag and error
        /// text, leaving nickname and unionid as empty strings.
        /// </summary>
        public class UserInfo
        {
            public bool success = false;
            public string error = "";
            public string nickname = "";
            public string unionid = "";
            public UserInfo(string nm, string uid)
            {
                success = true;
                error = "";
                nickname = nm;
                unionid = uid;
            }
            public UserInfo(bool succ, string err) { success = succ; error = err; }
        }

        public async Task<UserInfo> FetchUserInfo(string code)
        {
            var accessResp = WechatAccessTokenResp.FromJson(await WebServiceUtil.SendGetRequest(
                $"https://api.weixin.qq.com/sns/oauth2/access_token?appid={WeixinConnect.appID}&secret={WeixinConnect.appSecret}&code={code}&grant_type=authorization_code"));

            // The userinfo request needs both values, so if either is empty the flow stops here
            // and never makes the second call.
            if (CommonUtil.IsEmpty(accessResp.openid) || CommonUtil.IsEmpty(accessResp.access_token))
            {
                CommonUtil.LogDebug("Failed to get openid or access_token");
                return new UserInfo(false, "Failed to get openid or access_token");
            }

            var userInfoResp = WechatUserInfoResp.FromJson(await WebServiceUtil.SendGetRequest(
                $"https://api.weixin.qq.com/sns/userinfo?access_token={accessResp.access_token}&openid={accessResp.openid}"));

            // Success requires both nickname and unionid to be non-empty. An empty nickname fails
            // the login even when a unionid was returned.
            if (CommonUtil.IsEmpty(userInfoResp.nickname) || CommonUtil.IsEmpty(userInfoResp.unionid))
            {
                CommonUtil.LogDebug("Failed to get unionid or nickname");
                return new UserInfo(false, "Failed to get unionid or nickname");
            }
            else
            {
                return new UserInfo(userInfoResp.nickname, userInfoResp.unionid);
            }
        }
    }
}
