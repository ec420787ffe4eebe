using System;
using System.Text;
using System.Security.Cryptography;

namespace PEmail
{
    public class clsSecurity
    {
        private static string MisteryKey = "[ENCRYPTION_KEY_PLACEHOLDER]";

        public static string Encrypt(string source)
        {
            HashAlgorithm hashMD5 = new MD5CryptoServiceProvider();
            byte[] hashBytes = Encoding.UTF8.GetBytes(source);
            byte[] keyByte;

            keyByte = hashMD5.ComputeHash(Encoding.UTF8.GetBytes(MisteryKey));
            hashMD5.Clear();

            TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
            objDES.Key=keyByte;
            objDES.Mode = CipherMode.ECB;
            objDES.Padding = PaddingMode.PKCS7;

            ICryptoTransform Transforms = objDES.CreateEncryptor();
            byte[] result = Transforms.TransformFinalBlock(hashBytes, 0, hashBytes.Length);
            objDES.Clear();
            return Convert.ToBase64String(result,0,result.Length);
        }

        public static string Decrypt(string source)
        {
            byte[] hashBytes = Convert.FromBase64String(source);
            byte[] keyByte;

            HashAlgorithm hashMD5 = new MD5CryptoServiceProvider();
            keyByte = hashMD5.ComputeHash(Encoding.UTF8.GetBytes(MisteryKey));
            hashMD5.Clear();

            TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
            objDES.Key =keyByte;
            objDES.Mode = CipherMode.ECB;
            objDES.Padding = PaddingMode.PKCS7;

            ICryptoTransform Transforms = objDES.CreateDecryptor();
            byte[] b = Transforms.TransformFinalBlock(hashBytes, 0, hashBytes.Length);
            objDES.Clear();
            return Encoding.UTF8.GetString(b);
        }
    }
}
