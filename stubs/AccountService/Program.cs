// Stand-in for the vendor's account web service (the /ws/* paths WebServiceUtil posts to), written for
// this project. It is a sign-in and billing service, so it refuses: every sign-in fails, every session is
// rejected, and the account is reported unpaid (member level 0). Nothing it answers can make the app
// purchased. Port: first argument, else ACCOUNT_SERVICE_PORT, else 18090.
using System;
using System.Net;
using System.Text;

namespace AccountService
{
    public static class Program
    {
        // Sign-in paths: a refused LoginResp (no token, no account id).
        private static readonly string[] SignInPaths = { "/ws/googlelogin", "/ws/applelogin", "/ws/wxlogin", "/ws/chkqr" };

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ACCOUNT_SERVICE_PORT") ?? "18090";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Account service stand-in on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            int status = 200;
            string body;
            if (!path.StartsWith("/ws/"))
            {
                status = 404;
                body = "{\"succ\":false,\"errorMessage\":\"Not found\"}";
            }
            else if (Array.IndexOf(SignInPaths, path) >= 0)
            {
                body = "{\"succ\":false,\"errorCode\":10001,\"errorMessage\":\"Sign-in is not available on the local account service.\",\"memberLevel\":0,\"expireAt\":0,\"uid\":0,\"accessToken\":\"\"}";
            }
            else if (path == "/ws/validate")
            {
                // The session check itself: its answer is the verdict (session refused, unpaid).
                body = "{\"succ\":false,\"errorCode\":10002,\"errorMessage\":\"The session is not valid.\",\"memberLevel\":0,\"expireAt\":0,\"email\":\"\"}";
            }
            else if (path == "/ws/sendresetmail")
            {
                body = "{\"succ\":false,\"errorCode\":10003,\"errorMessage\":\"The local account service sends no mail.\"}";
            }
            else
            {
                // Every other path needs a session, and every session is rejected.
                status = 401;
                body = "{\"succ\":false,\"errorCode\":10002,\"errorMessage\":\"The session is not valid.\",\"memberLevel\":0,\"successful\":false}";
            }
            byte[] buffer = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }
    }
}
