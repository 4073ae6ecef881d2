// Stand-in for the vendor PACS library (DetriosLib): the cipher for stored passwords. See the
// README, section "Stand-ins".
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DetriosLib
{
    /// <summary>
    /// AES with a key derived from a passphrase and a random salt; the cipher text is Base64 of
    /// salt, IV and encrypted bytes.
    /// </summary>
    public static class StringCipher
    {
        private const string PassPhrase = "DetriosLib.StringCipher";

        public static string Encrypt(string plainText)
        {
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (Aes aes = CreateAes(salt))
            using (var output = new MemoryStream())
            {
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[16];
            Array.Copy(data, salt, 16);
            using (Aes aes = CreateAes(salt))
            {
                byte[] iv = new byte[16];
                Array.Copy(data, 16, iv, 0, 16);
                aes.IV = iv;
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 32, data.Length - 32);
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// Gives the input back when it is not cipher text, so a password typed in plain still works.
        /// </summary>
        public static string TryToDecrypt(string text)
        {
            try
            {
                return Decrypt(text);
            }
            catch (Exception)
            {
                return text;
            }
        }

        private static Aes CreateAes(byte[] salt)
        {
            Aes aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(PassPhrase, salt, 1000))
            {
                aes.Key = key.GetBytes(32);
            }
            return aes;
        }
    }
}
