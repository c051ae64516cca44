using System;
using System.Security.Cryptography;
using System.Text;

namespace Ralnedex.MAP.Common.Utility
{
    /// <summary>
    ///     Symmetric cipher with a key that the caller supplies, used for the encrypted database
    ///     password file. A cipher text is the Base64 of a 16-byte IV followed by the AES-256-CBC
    ///     (PKCS7 padding) encryption of the UTF-8 plain text; the AES key is the SHA-256 of the
    ///     UTF-8 key.
    /// </summary>
    public class Crypto
    {
        private readonly byte[] aesKey;

        public Crypto(string key)
        {
            Check.Argument.IsNotNullOrEmpty(key, "key");
            using (var sha = SHA256.Create())
            {
                aesKey = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
        }

        /// <summary>
        ///     Decrypts a cipher text made as the class describes. A wrong key or damaged text throws
        ///     <see cref="CryptographicException" />.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            if (data.Length < 32)
            {
                throw new CryptographicException("The cipher text is too short to hold an IV and a block.");
            }

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = aesKey;
                var iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }
    }
}
