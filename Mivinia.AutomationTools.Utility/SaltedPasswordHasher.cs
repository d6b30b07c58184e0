namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Security.Cryptography;

    public static class SaltedPasswordHasher
    {
        private const int saltSize = 16;

        private const int hashSize = 32;

        private const int iterations = 10000;

        /// <summary>
        /// PBKDF2 over a random salt. The result is Base64 of the salt followed by the hash, so two
        /// calls with the same password give different strings.
        /// </summary>
        public static string HashPassword(string password)
        {
            Requires.NotNull(password, nameof(password));

            byte[] salt = new byte[saltSize];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(salt);
            }

            byte[] hash;
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                hash = pbkdf2.GetBytes(hashSize);
            }

            byte[] saltAndHash = new byte[saltSize + hashSize];
            Buffer.BlockCopy(salt, 0, saltAndHash, 0, saltSize);
            Buffer.BlockCopy(hash, 0, saltAndHash, saltSize, hashSize);

            return Convert.ToBase64String(saltAndHash);
        }
    }
}
