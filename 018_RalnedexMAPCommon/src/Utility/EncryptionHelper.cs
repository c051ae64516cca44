/*
 * Produces text hashes. CalculateMD5Hash returns the Base64 form of the MD5 digest of the input's
 * UTF-8 bytes. AdminHashThisMonth looks up a hash algorithm by name, has HashPassword salt the
 * input with a value derived from the current UTC month and render the digest as hex, then cuts a
 * substring from the result.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Ralnedex.MAP.Common.Utility
{
    [Obfuscation]
    public static class EncryptionHelper
    {
        public static string CalculateMD5Hash(string input)
        {
            var md5 = System.Security.Cryptography.MD5.Create();
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hash = md5.ComputeHash(inputBytes);

            return System.Convert.ToBase64String(hash);
        }

         public static string AdminHashThisMonth(string clearData, string hashAlogirthm, int index1, int index2)
        {
            // index2 is the substring length, not an end index. HashPassword emits two hex
            // characters per byte, so index1 plus index2 must not exceed twice the digest size.
            return HashPassword(clearData, HashAlgorithm.Create(hashAlogirthm)).Substring(index1, index2);
        }
    
        private static string HashPassword(string clearData, HashAlgorithm hash)
        {
            var ustrEncode = new UnicodeEncoding();

            const int saltLength = 3;

            if ((clearData != null) && (hash != null) && (ustrEncode != null))
            {
                // Saltvalue based on length
                var strSalt = GenerateSaltValue();
                var saltValue = new Byte[saltLength];
                // BlockCopy copies raw bytes from the UTF-16 character array, so the three salt
                // bytes are both bytes of the first character plus the low byte of the second.
                Buffer.BlockCopy(strSalt.ToCharArray(), 0, saltValue, 0, saltValue.Length);

                // Unicode Encode Key
                var concatenateSaltValueAndClearData = new Byte[saltLength + ustrEncode.GetByteCount(clearData)];
                var unicodeEncodedKey = ustrEncode.GetBytes(clearData);
                saltValue.CopyTo(concatenateSaltValueAndClearData, 0);
                unicodeEncodedKey.CopyTo(concatenateSaltValueAndClearData, saltLength);

                var hashedBytes = hash.ComputeHash(concatenateSaltValueAndClearData);

                var hashedData = string.Empty;
                foreach (var currentByte in hashedBytes)
                {
                    // Each byte becomes two uppercase hex digits, so a 20-byte digest yields a
                    // 40-character string.
                    hashedData += currentByte.ToString("X2", CultureInfo.InvariantCulture.NumberFormat);
                }

                return hashedData;
            }

            return null;
        }

        private static string GenerateSaltValue()
        {
            var utcDate = DateTime.Now.ToUniversalTime();
            // The date is moved ahead by as many months as its own month number, so in month 3 it
            // moves three months forward. It is then formatted as an abbreviated month name and a
            // two-digit year, using the current culture.
            var utcMonthDate = DateTime.Now.ToUniversalTime().AddMonths(utcDate.Month);

            return utcMonthDate.ToString("MMM yy");
        }
    }
}
