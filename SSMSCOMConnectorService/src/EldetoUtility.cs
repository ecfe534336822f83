using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EldetoUtility
{
    /// <summary>
    /// AES with this product's own key: a password is kept as Base64 of its encrypted text, and
    /// the SSM list file is encrypted as a whole.
    /// </summary>
    public static class AEScrypto
    {
        private static readonly byte[] Key = Convert.FromBase64String("ZIo+kCRw3CoxFTQIehrzGIGQiZGid40PuJyWfNfXJn4=");
        private static readonly byte[] IV = Convert.FromBase64String("qAWgya3kOQAXaNxprP6Juw==");

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }

        public static string Encrypt(string plainText)
        {
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            using (Aes aes = CreateAes())
            {
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes())
            {
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// What is written to the returned stream reaches output encrypted; closing it closes output.
        /// </summary>
        public static Stream EncryptStream(Stream output)
        {
            return new CryptoStream(output, CreateAes().CreateEncryptor(), CryptoStreamMode.Write);
        }

        public static void LoadFileAndDecrypt(string path, out MemoryStream decrypted)
        {
            decrypted = new MemoryStream();
            using (Aes aes = CreateAes())
            using (FileStream file = File.OpenRead(path))
            using (CryptoStream crypto = new CryptoStream(file, aes.CreateDecryptor(), CryptoStreamMode.Read))
            {
                crypto.CopyTo(decrypted);
            }
            decrypted.Position = 0;
        }
    }

    public static class StringExtensions
    {
        public static bool NotEquals(this string value, string other)
        {
            return !value.Equals(other);
        }
    }
}
