/*
 * Holds the client credentials, tokens, expiry, display name and VIP type of one OAuth2 sign-in
 * session; the constructor fills the client ID and secret from GlobalConst, and the other fields
 * start empty or zero.
 */
using Tallenia.DAO;
using Tallenia.Servers;
using Tallenia.Utils;
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Exceptions;

namespace Tallenia.Wrappers
{
	public class BaiduOAuth2Session
	{
		public string? ClientID;
		public string? ClientSecret;
		public string? AccessToken;
		public string? RefreshToken;
		public double ExpireTime;
		public string? DisplayUserName; //email or nick name

		public int VipType;

		public BaiduOAuth2Session()
		{
			ClientID = GlobalConst.BAIDU_CLIENT_ID;
			ClientSecret = GlobalConst.BAIDU_CLIENT_SECRET;
		}
	}
}
