/*
 * Encodes a string as UTF-8 Base64, then swaps '+', '/' and '=' for '.', '_' and '-'; null or
 * empty input, and any exception, yield an empty string.
 */
using System;
using System.Text;
using Tallenia.Utils;

namespace Tallenia.Purchase
{
    public class Base64ForURL
    {
        public static string base64UrlEncode(string json)
        {
            string base64 = "";
            try 
            {
                if(CommonUtil.IsNotEmpty(json))
                {
                    byte[] txtbin = Encoding.UTF8.GetBytes(json);
                    if(txtbin != null && txtbin.Length > 0)
                    {
                        base64 = Convert.ToBase64String(txtbin);
                        base64 = base64.Replace("+", ".");
                        base64 = base64.Replace("/", "_");
                        // Example: the Base64 text ab+/cd== becomes ab._cd--.
                        base64 = base64.Replace("=", "-");
                    }
                }
            }
            catch (Exception e) 
            {
                CommonUtil.LogDebug(e);
            }
            
            return base64;
        }
    }
}
