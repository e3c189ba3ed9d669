/*
 * Provides static string helpers: an MD5 digest of the Base64 form of a string, and a DES
 * encrypt/decrypt pair that exchange Base64 text. The DES pair shares the static Keys array as its
 * IV and takes the DES key from the first eight characters of the caller's key. Text encrypted
 * with one key therefore decrypts only with the same leading eight characters. Both DES methods
 * return null on any failure instead of throwing.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Security.Cryptography;

namespace dalveLix.CommonLibs
{
    public class SecurityHelper
    {
        /// <summary>
        /// 字符串的MD5加密，先Base64再MD5加密
        /// </summary>
        /// <param name="ConvertString"></param>
        /// <returns></returns>
        public static string GetStrMd5(string ConvertString)
        {
            // The string is UTF-8 encoded and Base64'd first, so the digest is over the Base64
            // text, not the raw string; the hex result is upper-cased.
            string strBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ConvertString));
            string strMd5 = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(strBase64, "MD5").ToUpper();
            return strMd5;
        }

        /// <summary>
        /// 密钥
        /// </summary>
        private static byte[] Keys = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="encryptString"></param>
        /// <param name="encryptKey"></param>
        /// <returns></returns>
        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // A key shorter than eight characters makes Substring throw, and characters that
                // do not encode to exactly eight UTF-8 bytes make the key size invalid for DES;
                // either way the catch returns null.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputByteArray, 0, inputByteArray.Length);
                        cStream.FlushFinalBlock();
                        return Convert.ToBase64String(mStream.ToArray());
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DES解密
        /// </summary>
        /// <param name="decryptString"></param>
        /// <param name="decryptKey"></param>
        /// <returns></returns>
        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                // Input that is not valid Base64, or that was encrypted with another key or IV,
                // fails here or at FlushFinalBlock and yields null.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputByteArray, 0, inputByteArray.Length);
                        cStream.FlushFinalBlock();
                        return Encoding.UTF8.GetString(mStream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
