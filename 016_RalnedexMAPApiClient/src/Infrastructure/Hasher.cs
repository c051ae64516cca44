namespace Ralnedex.MAP.Api.Client.Infrastructure
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Password hash for the challenge sign-in. The salted password is hashed with SHA-256, and the
    /// digest is hashed again until challengeNumber rounds are done, so the form with
    /// challengeNumber 1 is the one a server can keep and carry forward to any challenge.
    /// </summary>
    public static class Hasher
    {
        public static string GetHashPassword(string password, string salt, int challengeNumber)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password));
                for (var round = 1; round < challengeNumber; round++)
                {
                    hash = sha.ComputeHash(hash);
                }

                return Convert.ToBase64String(hash);
            }
        }
    }
}
