/*
 * Protects a master key with a PIN. PBKDF2-SHA256 derives separate encryption and MAC keys, AES
 * encrypts the key, and an HMAC over the header and ciphertext is appended to the file.
 * CreateRecoveryKey writes the file. RecoverMasterKey checks the HMAC before decrypting, so a
 * wrong PIN shows up as a MAC mismatch. Both methods depend on DeriveKeys producing the same key
 * pair from the same PIN, salt and iteration count.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObnoTec
{
    /// <summary>
    /// Writes the master key into a PIN-protected recovery file (.ntrk) and reads it back.
    /// File: "NTRK", version, PBKDF2 iterations, salt, IV, AES-256-CBC(master key), HMAC-SHA256 of all before it.
    /// </summary>
    public static class RecoveryKeyManager
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("NTRK");
        private const byte FormatVersion = 1;
        /// <summary>
        /// The count is stored in each file and read back from there, so changing it affects only
        /// files created afterwards.
        /// </summary>
        private const int Iterations = 100000;
        private const int SaltLength = 16;
        private const int MacLength = 32;

        public static void CreateRecoveryKey(byte[] masterKey, string pin, string path)
        {
            if (masterKey == null || masterKey.Length != SecureConfigurationManager.MasterKeyLength)
                throw new ArgumentException("Master Key must be 32 bytes", nameof(masterKey));
            if (string.IsNullOrWhiteSpace(pin))
                throw new ArgumentException("PIN must not be empty", nameof(pin));

            // A fresh random salt per file means the same PIN yields different keys for each
            // recovery file.
            var salt = new byte[SaltLength];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            DeriveKeys(pin, salt, Iterations, out byte[] encKey, out byte[] macKey);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.GenerateIV();
                // With AES's default padding, a block-aligned input gains a full extra block, so
                // 32 bytes of key become 48 bytes of cipher.
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(masterKey, 0, masterKey.Length);

                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(Iterations);
                writer.Write(salt);
                writer.Write(aes.IV);
                // The length prefix tells the reader how many cipher bytes to take.
                writer.Write(cipher.Length);
                writer.Write(cipher);
                // Flushing first ensures ToArray includes every header and cipher byte, so the
                // HMAC covers them all before it is appended.
                writer.Flush();
                using (var hmac = new HMACSHA256(macKey))
                    writer.Write(hmac.ComputeHash(stream.ToArray()));
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        /// <summary>
        /// Reads the master key back; throws <see cref="CryptographicException"/> on a wrong PIN or a damaged file.
        /// </summary>
        public static byte[] RecoverMasterKey(string path, string pin)
        {
            // The file is read outside the try, so a missing or unreadable file throws its own I/O
            // exception and is not wrapped.
            var data = File.ReadAllBytes(path);
            try
            {
                // Parsing sees only the bytes before the trailing MAC. A file shorter than the MAC
                // makes this constructor throw an ArgumentException, which the catch below
                // converts.
                using (var reader = new BinaryReader(new MemoryStream(data, 0, data.Length - MacLength)))
                {
                    if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic) || reader.ReadByte() != FormatVersion)
                        throw new CryptographicException("Not a recovery key file.");
                    int iterations = reader.ReadInt32();
                    var salt = reader.ReadBytes(SaltLength);
                    var iv = reader.ReadBytes(16);
                    var cipher = reader.ReadBytes(reader.ReadInt32());

                    // A null PIN is treated as empty, and CreateRecoveryKey never accepts such a
                    // PIN, so the MAC check below rejects it.
                    DeriveKeys(pin ?? "", salt, iterations, out byte[] encKey, out byte[] macKey);
                    using (var hmac = new HMACSHA256(macKey))
                    {
                        // The MAC is verified before any decryption, so the cipher is decrypted
                        // only when both the PIN and the file bytes match.
                        var mac = hmac.ComputeHash(data, 0, data.Length - MacLength);
                        if (!mac.SequenceEqual(data.Skip(data.Length - MacLength)))
                            throw new CryptographicException("Invalid PIN or corrupted recovery file.");
                    }
                    using (var aes = Aes.Create())
                    using (var decryptor = aes.CreateDecryptor(encKey, iv))
                        return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                }
            }
            catch (Exception x) when (x is EndOfStreamException || x is ArgumentException || x is IOException)
            {
                throw new CryptographicException("Corrupted recovery file.", x);
            }
        }

        /// <summary>
        /// Two successive GetBytes calls on one PBKDF2 instance yield distinct keys. Both sides
        /// must take the encryption key first and the MAC key second.
        /// </summary>
        private static void DeriveKeys(string pin, byte[] salt, int iterations, out byte[] encKey, out byte[] macKey)
        {
            using (var kdf = new Rfc2898DeriveBytes(pin, salt, iterations, HashAlgorithmName.SHA256))
            {
                encKey = kdf.GetBytes(32);
                macKey = kdf.GetBytes(32);
            }
        }
    }
}
