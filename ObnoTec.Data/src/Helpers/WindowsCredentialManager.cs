/*
 * Stores and reads the 32-byte master key as a generic Windows credential under a fixed target
 * name, using P/Invoke into advapi32. StoreMasterKey copies the key into an unmanaged buffer,
 * points a CREDENTIAL at it, calls CredWrite and then frees the buffer. ReadMasterKey calls
 * CredRead, copies the blob into a managed array and releases the native structure with CredFree.
 * Not-found and no-logon-session errors read as "no key", and any other Win32 error is thrown.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObnoTec
{
    /// <summary>
    /// Keeps the master key of the current user in the Windows Credential Manager (generic credential).
    /// Windows only: elsewhere advapi32 is missing and the calls throw.
    /// </summary>
    public static class WindowsCredentialManager
    {
        public const string MasterKeyTarget = "ObnoTec.MasterKey";

        private const int CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// With this setting the credential outlives the current logon session on this machine.
        /// </summary>
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;
        private const int ERROR_NOT_FOUND = 1168;
        private const int ERROR_NO_SUCH_LOGON_SESSION = 1312; // service accounts such as LocalService have no credential store

        /// <summary>
        /// This checks only the platform. An account without a credential store still passes, and
        /// ReadMasterKey then reports that case as null.
        /// </summary>
        public static bool IsSupported => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static void StoreMasterKey(byte[] masterKey)
        {
            if (masterKey == null || masterKey.Length != SecureConfigurationManager.MasterKeyLength)
                throw new ArgumentException("Master Key must be 32 bytes", nameof(masterKey));

            // CREDENTIAL carries a raw pointer to the blob, so the key must sit in unmanaged
            // memory. The finally block frees it whether CredWrite succeeds or throws.
            var blob = Marshal.AllocHGlobal(masterKey.Length);
            try
            {
                Marshal.Copy(masterKey, 0, blob, masterKey.Length);
                var credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = MasterKeyTarget,
                    CredentialBlobSize = masterKey.Length,
                    CredentialBlob = blob,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = Environment.UserName
                };
                // GetLastWin32Error is meaningful here only because the import sets SetLastError =
                // true. A credential with the same target and type is overwritten.
                if (!CredWrite(ref credential, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(blob);
            }
        }

        /// <summary>Reads the stored master key; null when none is stored or the account has no credential store.</summary>
        public static byte[] ReadMasterKey()
        {
            if (!CredRead(MasterKeyTarget, CRED_TYPE_GENERIC, 0, out IntPtr pointer))
            {
                int error = Marshal.GetLastWin32Error();
                // Both codes mean no usable stored key, so callers can fall back to other sources.
                // Any other failure is raised as Win32Exception.
                if (error == ERROR_NOT_FOUND || error == ERROR_NO_SUCH_LOGON_SESSION)
                    return null;
                throw new Win32Exception(error);
            }
            try
            {
                var credential = (CREDENTIAL)Marshal.PtrToStructure(pointer, typeof(CREDENTIAL));
                // The length is whatever was stored, and no 32-byte check is made here; the caller
                // checks the size.
                var key = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, key, 0, key.Length);
                return key;
            }
            finally
            {
                // The blob pointer points into the buffer that CredRead allocated, so the copy
                // above must finish before CredFree releases it.
                CredFree(pointer);
            }
        }

        /// <summary>
        /// The field order must match the native CREDENTIALW layout for both CredWrite and
        /// PtrToStructure. Unicode marshals the strings as UTF-16 for the W entry points.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(IntPtr credential);
    }
}
