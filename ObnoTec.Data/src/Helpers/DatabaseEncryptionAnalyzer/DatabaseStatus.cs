namespace ObnoTec.Helpers.DatabaseEncryptionAnalyzer;

public enum DatabaseStatus
{
   FileNotFound,
   NotSQLiteFile,
   AccessibleNoPassword,
   RequiresPassword,
   RequiresLegacyDecryption, // RC4 encrypted with SQLite-RC4
   RequiresSQLCipherPassword, // AES encrypted with SQLCipher
   Corrupted
}
