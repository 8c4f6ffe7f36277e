using Tallenia.Utils;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tallenia.Servers
{
    public class SignCallbackServer
    {
        public delegate void CompleteCallback(string cred);
        public enum ServerType
        {
            Google,Apple,Baidu,Wechat,Aliyun
        }
        public enum SignType
        {
            SignIn
        }
        int port = GlobalConst.SIGN_IN_CALLBACK_SERVER_PORT;
        HttpListener server = null;
        Thread runningThread = null;
        /// <summary>
        /// Set by StopServer and cleared by StartServer; the accept loop checks it before each
        /// GetContext call.
        /// </summary>
        bool cancelHandling = false;
        ServerType serverType;
        SignType signType;
        CompleteCallback callback;
        /// <summary>
        /// Holds the current server so SharedCallbackServer can stop its listener before replacing
        /// it, leaving at most one instance tracked here.
        /// </summary>
        static SignCallbackServer instance;
        public static SignCallbackServer SharedCallbackServer(ServerType serverType, SignType signType, CompleteCallback callback)
        {
            if (instance != null) { instance.StopServer(); }
            instance = new SignCallbackServer(serverType, signType, callback);
            return instance;
        }
        private SignCallbackServer(ServerType serverType, SignType signType, CompleteCallback callback)
        {
            this.serverType = serverType;
            this.signType = signType;
            this.callback = callback;
        }
        public void StopServer()
        {
            if (server != null)
            {
                try
                {
                    cancelHandling = true;
                    server.Stop();
                }
                catch (Exception e)
                {
                    CommonUtil.LogDebug(e);
                }
            }
        }
        public void StartServer()
        {
            try
            {
                // Stopping first lets StartServer be called again on the same instance; the flag
                // is cleared afterwards so the new loop does not exit immediately.
                StopServer();
                cancelHandling = false;

                string thisServerUrl = string.Format("http://127.0.0.1:{0}/", port);
                runningThread = new Thread(delegate ()
                {
                    try
                    {
                        server = new HttpListener();
                        server.Prefixes.Add(thisServerUrl);
                        server.Start();
                        // Each accepted request is passed to the thread pool so the loop can
                        // return to GetContext at once. Exceptions inside the loop are swallowed,
                        // including the one GetContext throws when Stop is called, and the loop
                        // then rechecks the cancel flag and returns.
                        while (true)
                        {
                            try
                            {
                                if (cancelHandling || server == null) { return; }
                                HttpListenerContext context = server.GetContext();
                                System.Threading.ThreadPool.QueueUserWorkItem((o) =>
                                {
                                    HandleRequest(context);
                                });
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception e)
                    {
                        // Reached when creating or starting the listener fails, for example if the
                        // prefix cannot be registered; the thread then ends.
                        Console.WriteLine("An Exception Occurred while Listening :" + e.ToString());
                    }
                });

                runningThread.Name = string.Format("SignCallbackServerThread-{0}", port);
                runningThread.Start();

                // Google and Apple open the app's own sign-in pages under baseUrl. Baidu, Wechat
                // and Aliyun go straight to the provider's OAuth authorize endpoint with a
                // redirect URI. Any other value leaves signUrl empty.
                string signUrl = "";
                if (serverType == ServerType.Google)
                {
                    signUrl = baseUrl + "/tallenia/account/g-signin.html";
                }
                else if (serverType == ServerType.Apple)
                {
                    signUrl = baseUrl + "/tallenia/account/a-signin.html";
                }
                else if (serverType == ServerType.Baidu)
                {
                    string baiduAuth = "https://openapi.baidu.com/oauth/2.0/authorize?response_type=code";
                    baiduAuth += "&client_id=" + GlobalConst.BAIDU_CLIENT_ID + "&redirect_uri=" + GlobalConst.BAIDU_REDIRECT_URI;
                    baiduAuth += "&scope=basic,netdisk&qrcode=1&force_login=1";
                    signUrl = baiduAuth;
                }
                else if (serverType == ServerType.Wechat)
                {
                    string ru = "https://www.appvendor-cn.example/tallenia/account/wechat-sign-done.php";
                    // The redirect URI is percent-encoded because it is embedded as a query
                    // parameter value.
                    ru = Uri.EscapeDataString(ru);
                    signUrl = $"https://open.weixin.qq.com/connect/qrconnect?appid={"YOUR_WECHAT_APP_ID"}&redirect_uri={ru}&response_type=code&scope=snsapi_login&state={"talleniawin"}#wechat_redirect";
                }
                else if (serverType == ServerType.Aliyun)
                {
                    string ru = "https://www.appvendor-cn.example/tallenia/aliyun/auth.php";
                    ru = Uri.EscapeDataString(ru);
                    signUrl = $"https://openapi.aliyundrive.com/oauth/authorize?client_id={"YOUR_ALIYUN_CLIENT_ID"}&redirect_uri={ru}&state={"talleniawin"}&scope=user:base,file:all:read,file:all:write";
                }
                else
                {
                    CommonUtil.LogError("[DEBUG]Wrong callback server params!");
                }
                // With UseShellExecute the URL is handed to the OS, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo { FileName = signUrl, UseShellExecute = true });
            }
            catch (Exception exception)
            {
                CommonUtil.LogDebug("Exception on Start Google Sign Server" + exception.Message);
            }
        }
        /// <summary>
        /// Chooses the site root by package flavor: the CN domain when GlobalConst.CNPackage is
        /// set, otherwise the international one.
        /// </summary>
        public String baseUrl
        {
            get
            {
                if (GlobalConst.CNPackage)
                {
                    return "https://www.appvendor-cn.example";
                }
                else
                {
                    return "https://www.appvendor.example";
                }
            }
        }
        private void HandleRequest(HttpListenerContext context)
        {
            String cred = "";
            try
            {
                HttpListenerResponse response = context.Response;
                HttpListenerRequest request = context.Request;
                // Browsers also request the favicon; that request is closed without a body and is
                // not treated as a credential.
                if (request.RawUrl.Equals("/favicon.ico"))
                {
                    response.Close();
                    return;
                }
                byte[] buffer;
                response.StatusCode = (int)HttpStatusCode.OK;
                response.SendChunked = false;
                response.ContentType = "text/html; charset=UTF-8";
                // For Baidu the redirect carries an authorization code in the code parameter;
                // every other type reads the cred parameter.
                if (serverType == ServerType.Baidu)
                {
                    cred = request.QueryString["code"];
                }
                else
                {
                    cred = request.QueryString["cred"];
                }

                buffer = Encoding.ASCII.GetBytes(SuccRespHtml);
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.OutputStream.Close();
            }
            catch (Exception exception)
            {
                CommonUtil.LogDebug(exception.Message);
                // Clearing cred here means a request that failed partway never reaches the
                // callback.
                cred = "";
            }
            finally
            {
                // Runs even after an exception, and fires the callback only for a non-empty
                // credential. For example, /?cred=abc leads to callback("abc") on the main thread,
                // while /?cred= or a missing parameter calls nothing.
                if (callback != null && !string.IsNullOrEmpty(cred))
                {
                    ThreadUtil.RunOnMainThread(() =>
                    {
                        callback(cred);
                    });
                }
            }
        }

        /// <summary>
        /// Fixed page returned for every credential request. It is encoded with Encoding.ASCII,
        /// which works because the text holds only ASCII characters.
        /// </summary>
        private const String SuccRespHtml = @"
<!DOCTYPE html>
<html>
<head>
<meta http-equiv=""content-type"" content=""text/html; charset=UTF-8"">
<meta charset=""utf-8"">
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
<title>Tallenia</title>
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">

<style>
html {
	height: 100%;
}
body {
	box-sizing: border-box;
	min-height: 100%;
	margin: 0;
	padding: 15px 30px;
	display: flex;
	flex-direction: column;
	color: white;
	font-family: ""Segoe UI"",""Helvetica Neue"",""Helvetica"",Arial,sans-serif;
	background-color: #2C2C32;
}
.message-container {
	flex-grow: 1;
	display: flex;
	align-items: center;
	justify-content: center;
	margin: 0 30px;
}
.message {
	font-weight: 300;
	font-size: 1.4rem;
}
</style>
</head>

<body>
	<div class=""message-container"">
		<div class=""message"">
			You are signed in now and can close this page.
		</div>
	</div>
</body>
</html>
";
    }
}
