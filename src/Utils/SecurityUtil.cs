/*
 * Turns strings into Base64 AES ciphertext and back, using the key pk and the IV piv held in this
 * class for both directions. Decrypt reverses only text that Encrypt produced with the same
 * arrays.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Tallenia.Utils
{
    public class SecurityUtil
    {
        public static string Encrypt(string plainText)
        {
            if (String.IsNullOrWhiteSpace(plainText))
            {
                return "";
            }
            // Starts empty, so a failed encryption returns the Base64 of no bytes instead of
            // throwing.
            byte[] encrypted = new byte[0];
            // Create an AesManaged object
            // with the specified key and IV.
            try
            {
                using (AesManaged aes = new AesManaged())
                {
                    // AesManaged defaults to CBC with PKCS7 padding. StreamWriter writes UTF-8,
                    // which the StreamReader in Decrypt reads back.
                    ICryptoTransform transform = aes.CreateEncryptor(pk, piv);
                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                        {
                            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(cryptoStream))
                            {
                                sw.Write(plainText);
                            }
                        }
                        // Read only after the CryptoStream has been disposed, because disposing it
                        // writes the final padded block.
                        encrypted = memoryStream.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            // Return the encrypted bytes from the memory stream.
            return Convert.ToBase64String(encrypted);
        }


        public static string Decrypt(string cipherText)
        {
            if (String.IsNullOrWhiteSpace(cipherText))
            {
                return "";
            }
            string plaintext = "";
            // Decoding sits outside the try, so text that isn't valid Base64 throws
            // FormatException to the caller. A wrong key or corrupt ciphertext is logged and gives
            // an empty string.
            byte[] cipher = Convert.FromBase64String(cipherText);
            // Create AesManaged    
            try
            {
                using (AesManaged aes = new AesManaged())
                {
                    ICryptoTransform transform = aes.CreateDecryptor(pk, piv);
                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipher))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Read))
                        {
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(cryptoStream))
                            {
                                plaintext = reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            return plaintext;
        }

        private static byte[] pk = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        //32bytes private key


        private static byte[] piv = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00 };
        //16bytes
    }
}
