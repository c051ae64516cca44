/*
 * Turns data and a salt into a 12-character password: a SHA-256 hash of the salt followed by the
 * data, written as uppercase hex, from which the 12 characters starting at index 9 are kept.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ModuleCommon
{
    public class PasswordGenerator
    {        
        public string GeneratePasswordHash(string passwordData, string salt)
        {
            var result = CreateHash(passwordData, salt, HashAlgorithm.Create("SHA256"));
            // A null or empty input makes CreateHash return an empty string, and Substring then
            // throws ArgumentOutOfRangeException.
            return result.Substring(9, 12);
        }

        private string CreateHash(string passwordData, string salt, HashAlgorithm hash)
        {
            // UnicodeEncoding encodes as UTF-16 little-endian; the 32-byte digest becomes 64 hex
            // characters.
            UnicodeEncoding encoding = new UnicodeEncoding();
            if (!String.IsNullOrEmpty(passwordData) && !String.IsNullOrEmpty(salt) && (hash != null))
            {
                // Prepend salt to the password data
                passwordData = salt + passwordData;
                Byte[] textBytes = encoding.GetBytes(passwordData);
                Byte[] savedBytes = new Byte[textBytes.Length];
                textBytes.CopyTo(savedBytes, 0);
                Byte[] hashBytes = hash.ComputeHash(savedBytes);
                string hashResult = "";
                foreach (Byte hashByte in hashBytes)
                {
                    hashResult += hashByte.ToString("X2", CultureInfo.InvariantCulture.NumberFormat);
                }
                return hashResult;
            }
            return "";
        }
    }
}
