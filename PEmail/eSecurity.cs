// eSecurity: decrypts the database password of EINVOICENET.CONFIG, with the TripleDES scheme of clsSecurity and the key given.
using System;
using System.Text;
using System.Security.Cryptography;

namespace ESecurity
{
    public class eSecurity
    {
        /// <summary>
        /// The key bytes are the 16-byte MD5 hash of key's UTF-8 text, which TripleDES uses as
        /// two-key 3DES. The source is Base64 ciphertext in ECB mode with PKCS7 padding, and the
        /// plaintext is read as UTF-8. Bad Base64, or padding that does not check out, throws.
        /// </summary>
        public string Decrypt_TripleDES(string source, string key)
        {
            byte[] cipherBytes = Convert.FromBase64String(source);
            byte[] keyByte;

            HashAlgorithm hashMD5 = new MD5CryptoServiceProvider();
            keyByte = hashMD5.ComputeHash(Encoding.UTF8.GetBytes(key));
            hashMD5.Clear();

            TripleDESCryptoServiceProvider objDES = new TripleDESCryptoServiceProvider();
            objDES.Key = keyByte;
            objDES.Mode = CipherMode.ECB;
            objDES.Padding = PaddingMode.PKCS7;

            ICryptoTransform Transforms = objDES.CreateDecryptor();
            byte[] result = Transforms.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            objDES.Clear();
            return Encoding.UTF8.GetString(result);
        }
    }
}
