using System;
using System.Security.Cryptography;
using System.Text;

namespace FinalDays.Common.Cryptography
{
    /// <summary>
    /// Salted PBKDF2 (SHA-256) hashing for the parental controls password: only the hash and salt are kept.
    /// </summary>
    public static class PasswordHasher
    {
        private const int SaltSize = 16;
        private const int HashSize = 32;
        private const int Iterations = 100000;

        public static string HashPassword(string password, out string salt)
        {
            byte[] saltBytes = RandomNumberGenerator.GetBytes(SaltSize);
            salt = Convert.ToBase64String(saltBytes);

            return Convert.ToBase64String(DeriveHash(password, saltBytes));
        }

        public static bool DoesPasswordMatch(string password, string salt, string hash)
        {
            if (password == null || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash))
                return false;

            byte[] saltBytes;
            byte[] expectedHash;

            try
            {
                saltBytes = Convert.FromBase64String(salt);
                expectedHash = Convert.FromBase64String(hash);
            }
            catch (FormatException)
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(DeriveHash(password, saltBytes), expectedHash);
        }

        private static byte[] DeriveHash(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
                HashAlgorithmName.SHA256, HashSize);
        }
    }
}
