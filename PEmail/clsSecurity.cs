/*
 * Turns strings into Base64 Triple DES ciphertext and back, using a key made by MD5-hashing a
 * fixed class string. Encrypt and Decrypt repeat the same key derivation and cipher settings, so
 * text from one is recoverable by the other only while both stay identical.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace PEmail
{
    public class clsSecurity
    {
        /// <summary>
        /// Changing this value leaves all earlier ciphertexts undecryptable.
        /// </summary>
        private static string MisteryKey = "[ENCRYPTION_KEY_PLACEHOLDER]";

        public static string Encrypt(string source)
        {
            HashAlgorithm hashMD5 = new MD5CryptoServiceProvider();
            byte[] plainBytes = Encoding.UTF8.GetBytes(source);
            byte[] keyByte;

            // MD5 yields 16 bytes, which Triple DES accepts as a two-part key.
            keyByte = hashMD5.ComputeHash(Encoding.UTF8.GetBytes(MisteryKey));
            hashMD5.Clear();

            TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
            objDES.Key=keyByte;
            objDES.Mode = CipherMode.ECB;
            objDES.Padding = PaddingMode.PKCS7;

            ICryptoTransform Transforms = objDES.CreateEncryptor();
            // PKCS7 pads to 8-byte blocks: 5 UTF-8 bytes become 8 ciphertext bytes, which is 12
            // Base64 characters.
            byte[] result = Transforms.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            objDES.Clear();
            return Convert.ToBase64String(result,0,result.Length);
        }

        public static string Decrypt(string source)
        {
            // Input that is not valid Base64 throws here, and wrong padding or a different key
            // throws at the final transform.
            byte[] cipherBytes = Convert.FromBase64String(source);
            byte[] keyByte;

            HashAlgorithm hashMD5 = new MD5CryptoServiceProvider();
            keyByte = hashMD5.ComputeHash(Encoding.UTF8.GetBytes(MisteryKey));
            hashMD5.Clear();

            TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
            objDES.Key =keyByte;
            objDES.Mode = CipherMode.ECB;
            objDES.Padding = PaddingMode.PKCS7;

            ICryptoTransform Transforms = objDES.CreateDecryptor();
            byte[] result = Transforms.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            objDES.Clear();
            return Encoding.UTF8.GetString(result);
        }
    }
}
