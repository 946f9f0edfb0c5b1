using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObnoTec
{
    /// <summary>
    /// Holds the master key (32 random bytes) from which the database password and the default admin password are derived.
    /// The key comes from the master-key environment variable, the user's Windows Credential Manager or the machine key
    /// store (a file the LocalService server can read), in this order; when none holds one a new key is created and stored.
    /// </summary>
    public static class SecureConfigurationManager
    {
        public const int MasterKeyLength = 32;

        /// <summary>The fixed password of the legacy RC4 databases (read only to migrate them). The value the old
        /// releases used is not in these sources: set it here to migrate their files.</summary>
        public const string LEGACY_DATABASE_PASSWORD = "ObnoTecLegacyDatabase";

        public static readonly string MasterKeyEnvironmentVariableName = "OBNOTEC_MASTER_KEY";

        /// <summary>File of the machine key store (DPAPI machine scope on Windows, base64 elsewhere).</summary>
        public static string MachineKeyStorePath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnoTec", "MasterKey.dat");

        private static readonly object sync = new object();
        private static byte[] masterKey;
        private static bool encryptionEnabled = true;

        public static string DatabasePassword
        {
            get
            {
                EnsureInitialized();
                return encryptionEnabled ? DeriveDatabasePasswordForMasterKey(masterKey) : null;
            }
        }

        public static string DefaultAdminPassword
        {
            get
            {
                EnsureInitialized();
                return DeriveDefaultAdminPasswordForMasterKey(masterKey);
            }
        }

        /// <summary>
        /// Loads the master key, or creates and stores one when no key source has any. In strict mode a stored key that
        /// can't be read is an error; otherwise it is replaced by a new key. forceReencrypt stores the loaded key again.
        /// </summary>
        public static void Initialize(bool enableEncryption, bool forceReencrypt, bool strictMasterKeyMode)
        {
            lock (sync)
            {
                encryptionEnabled = enableEncryption;
                string error = null;
                byte[] key = null;
                try
                {
                    key = LoadMasterKey(out error);
                }
                catch (Exception x) when (!strictMasterKeyMode)
                {
                    error = x.Message;
                }
                if (key == null && error != null && strictMasterKeyMode)
                    throw new CryptographicException("The stored Master Key is invalid: " + error);

                if (key == null)
                {
                    key = new byte[MasterKeyLength];
                    using (var rng = RandomNumberGenerator.Create())
                        rng.GetBytes(key);
                    StoreUserKey(key);
                }
                else if (forceReencrypt)
                {
                    StoreUserKey(key);
                }
                masterKey = key;
            }
        }

        /// <summary>True when a master key is active or can be loaded from a key source.</summary>
        public static bool IsInitialized()
        {
            lock (sync)
            {
                if (masterKey == null)
                {
                    try
                    {
                        masterKey = LoadMasterKey(out _);
                    }
                    catch (Exception)
                    {
                    }
                }
                return masterKey != null;
            }
        }

        /// <summary>Forgets the active key, so that the next use loads it again.</summary>
        public static void Reset()
        {
            lock (sync)
            {
                masterKey = null;
                encryptionEnabled = true;
            }
        }

        public static bool TryExportMasterKeyForBackup(out byte[] key)
        {
            key = IsInitialized() ? (byte[])masterKey.Clone() : null;
            return key != null;
        }

        public static string DeriveDatabasePasswordForMasterKey(byte[] key) => Derive(key, "database-password");

        public static string DeriveDefaultAdminPasswordForMasterKey(byte[] key) => Derive(key, "default-admin-password").Substring(0, 24);

        public static bool TryStoreMachineKey(byte[] key, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                if (key == null || key.Length != MasterKeyLength)
                    throw new ArgumentException("Master Key must be 32 bytes");
                Directory.CreateDirectory(Path.GetDirectoryName(MachineKeyStorePath));
                var data = IsWindows ? ProtectForMachine(key) : Encoding.ASCII.GetBytes(Convert.ToBase64String(key));
                File.WriteAllBytes(MachineKeyStorePath, data);
                return true;
            }
            catch (Exception x)
            {
                errorMessage = x.Message;
                return false;
            }
        }

        public static bool TryValidateMachineKeyStore(out string errorMessage)
        {
            try
            {
                return ReadMachineKey(out errorMessage) != null;
            }
            catch (Exception x)
            {
                errorMessage = x.Message;
                return false;
            }
        }

        /// <summary>Makes sure the machine key store holds a key, writing the active key there when it holds none.</summary>
        public static bool TryEnsureMachineKeyStoreFromActiveKey(out string errorMessage)
        {
            if (TryValidateMachineKeyStore(out errorMessage))
                return true;
            if (!TryExportMasterKeyForBackup(out byte[] key))
            {
                errorMessage = "No active Master Key to write to the machine key store.";
                return false;
            }
            return TryStoreMachineKey(key, out errorMessage);
        }

        public static bool TryValidateMasterKeyEnvironmentVariable(EnvironmentVariableTarget target, out string errorMessage)
        {
            try
            {
                return ReadEnvironmentKey(target, out errorMessage) != null;
            }
            catch (Exception x)
            {
                errorMessage = x.Message;
                return false;
            }
        }

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static void EnsureInitialized()
        {
            if (masterKey == null)
                Initialize(encryptionEnabled, false, true);
        }

        // Returns null and an error when a source holds a key that can't be read; null and no error when none holds one.
        private static byte[] LoadMasterKey(out string error)
        {
            var key = ReadEnvironmentKey(EnvironmentVariableTarget.Process, out error);
            if (key != null || error != null)
                return key;
            if (WindowsCredentialManager.IsSupported)
            {
                key = WindowsCredentialManager.ReadMasterKey();
                if (key != null)
                {
                    error = key.Length == MasterKeyLength ? null : "The Credential Manager Master Key is not 32 bytes.";
                    return error == null ? key : null;
                }
            }
            if (!File.Exists(MachineKeyStorePath))
                return null;
            return ReadMachineKey(out error);
        }

        private static void StoreUserKey(byte[] key)
        {
            if (WindowsCredentialManager.IsSupported)
            {
                WindowsCredentialManager.StoreMasterKey(key);
            }
            else if (!TryStoreMachineKey(key, out string error))
            {
                throw new IOException("Failed to store the Master Key: " + error);
            }
        }

        private static byte[] ReadEnvironmentKey(EnvironmentVariableTarget target, out string error)
        {
            error = null;
            var value = Environment.GetEnvironmentVariable(MasterKeyEnvironmentVariableName, target);
            if (string.IsNullOrWhiteSpace(value))
            {
                error = target == EnvironmentVariableTarget.Process ? null : MasterKeyEnvironmentVariableName + " is not set.";
                return null;
            }
            var key = ParseKey(value.Trim());
            if (key == null)
                error = MasterKeyEnvironmentVariableName + " must hold a 32-byte key (base64 or 64 hex digits).";
            return key;
        }

        private static byte[] ReadMachineKey(out string error)
        {
            error = null;
            if (!File.Exists(MachineKeyStorePath))
            {
                error = "Machine key store not found: " + MachineKeyStorePath;
                return null;
            }
            var data = File.ReadAllBytes(MachineKeyStorePath);
            var key = IsWindows ? UnprotectForMachine(data) : ParseKey(Encoding.ASCII.GetString(data).Trim());
            if (key == null || key.Length != MasterKeyLength)
            {
                error = "The machine key store does not hold a 32-byte Master Key.";
                return null;
            }
            return key;
        }

        private static byte[] ParseKey(string text)
        {
            try
            {
                byte[] key;
                if (text.Length == MasterKeyLength * 2)
                {
                    key = new byte[MasterKeyLength];
                    for (int i = 0; i < key.Length; i++)
                        key[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
                }
                else
                {
                    key = Convert.FromBase64String(text);
                }
                return key.Length == MasterKeyLength ? key : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static byte[] ProtectForMachine(byte[] key) =>
            ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine);

        private static byte[] UnprotectForMachine(byte[] data) =>
            ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);

        private static string Derive(byte[] key, string purpose)
        {
            if (key == null || key.Length != MasterKeyLength)
                throw new ArgumentException("Master Key must be 32 bytes", nameof(key));
            using (var hmac = new HMACSHA256(key))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes("ObnoTec " + purpose));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
