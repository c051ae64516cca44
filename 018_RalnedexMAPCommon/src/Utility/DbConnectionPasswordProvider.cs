/*
 * Reads a password from an encrypted file and splices it into a database connection string.
 * GetEncryptedPassword looks for the file under RelativePath, or under the application base
 * directory when RelativePath is null or empty, and decrypts the file's whole content with Crypto.
 * UpdateCredentialsIfAvailable calls it and, when a non-empty password comes back, rewrites the
 * Pwd pair of the connection string.
 */
using System.IO;
using Ralnedex.MAP.Common.Extensions;

namespace Ralnedex.MAP.Common.Utility
{
    public static class DbConnectionPasswordProvider
    {
        private const string ENCRYPTED_PASSWORD_FILEPATH = "connectionPasswordEncrypted.txt";
        public static string RelativePath { get; set; }

        public static string GetEncryptedPassword(string encryptionKey)
        {
            var AMPEncryption = new Crypto(encryptionKey);
            var filePath = Path.Combine(string.IsNullOrEmpty(RelativePath) ? System.AppDomain.CurrentDomain.BaseDirectory : RelativePath, ENCRYPTED_PASSWORD_FILEPATH);
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    string encryptedPassWord = sr.ReadToEnd();
                    return AMPEncryption.Decrypt(encryptedPassWord);
                }
            }
            else
            {
                // A missing file yields null, so UpdateCredentialsIfAvailable returns the
                // connection string unchanged.
                return null;
            }
        }

        public static string UpdateCredentialsIfAvailable (string connectionString, string encryptionKey)
        {
            string decryptedPassword;

            decryptedPassword = GetEncryptedPassword(encryptionKey);
            if (string.IsNullOrEmpty(decryptedPassword)) return connectionString;

            string[] csComponents = connectionString.Split(';');
            for (int i = 0; i < csComponents.Length; i++)
            {
                // The connection string should contain parameter value pairs delimited by "=".  The 
                // password value is replaced with the one decrypted from the encrypted password file.
                string[] pairs = csComponents[i].Split('=');
                // The key must be exactly "pwd" in any case, with no surrounding spaces, and the
                // segment must hold a single "=". For "Server=x;PWD=old" the second segment
                // becomes "Pwd=" followed by the decrypted password, while a value that itself
                // contains "=" is left as it is.
                if (pairs[0].Equals("pwd", System.StringComparison.InvariantCultureIgnoreCase) && pairs.Length == 2)
                {
                    csComponents[i] = string.Format("Pwd={0}", decryptedPassword);
                }
            }

            return string.Join(";", csComponents);
          
        }
    }
}
