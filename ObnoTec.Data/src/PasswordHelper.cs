/*
 * Provides two password hashing schemes. The first is an unsalted SHA-1 hex digest of the trimmed,
 * lower-cased password; being deterministic, it can be matched by hashing the candidate again. The
 * second is PBKDF2 with SHA-256, which stores the iteration count, a random salt and the derived
 * hash together in one string. VerifyPasswordPBKDF2 splits that string and recomputes the hash
 * with the same parameters.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObnoTec
{
    public static class PasswordHelper
    {
        public static string HashPassword(string password)
        {
            if (password == null)
                return null;
            // Trimming and lower-casing make this form ignore case and surrounding spaces, so "
            // Secret" and "secret" hash alike. The result is 40 lowercase hex characters with the
            // dashes removed.
            password = password.Trim().ToLower();
            using (var hash = new SHA1CryptoServiceProvider())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// 使用 PBKDF2(SHA256) 生成密码 hash
        /// 输出格式: "iterations:saltBase64:hashBase64"
        /// </summary>
        public static string HashPasswordPBKDF2(string password, int iterations = 10000, int saltSize = 16, int hashSize = 32)
        {
            // Null gives null, but an empty string is hashed like any other password.
            if (password == null) return null;

            // 生成随机 salt
            byte[] salt = new byte[saltSize];
            // A fresh salt is drawn on every call, so two hashes of the same password differ and
            // can only be checked through the stored string.
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(salt);

            // 生成 PBKDF2 hash
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                // With the defaults, the result reads "10000:", then 24 Base64 characters of salt,
                // a colon, and 44 Base64 characters of hash.
                byte[] hash = pbkdf2.GetBytes(hashSize);

                // 保存格式: iterations:salt:hash (Base64 编码)
                return $"{iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
            }
        }

        /// <summary>
        /// 验证密码
        /// </summary>
        public static bool VerifyPasswordPBKDF2(string password, string passwordPbkdf2)
        {
            // An empty password fails here even though HashPasswordPBKDF2 accepts it. Unlike the
            // SHA-1 form, there is no trimming or lower-casing, so matching is case-sensitive.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(passwordPbkdf2))
                return false;

            // Base64 never contains ':', so a well-formed string splits into exactly three parts.
            var parts = passwordPbkdf2.Split(':');
            if (parts.Length != 3)
                return false;

            if (!int.TryParse(parts[0], out int iterations))
                return false;

            byte[] salt;
            byte[] storedHash;
            try
            {
                salt = Convert.FromBase64String(parts[1]);
                storedHash = Convert.FromBase64String(parts[2]);
            }
            catch
            {
                // Malformed Base64 in either field is treated as a mismatch instead of an error.
                return false;
            }

            // 使用相同 salt 和 iterations 重新计算 hash
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                // Derives as many bytes as the stored hash holds, so strings made with a
                // non-default hashSize still verify.
                byte[] computedHash = pbkdf2.GetBytes(storedHash.Length);

                return computedHash.SequenceEqual(storedHash);
            }
        }

    }
}
