/*
 * Migrates a database from System.Data.SQLite password encryption to SQLCipher in four steps.
 * First, a backup with the legacy password writes a plain temporary copy. Second,
 * SQLCipherEncryptionHelper encrypts that copy into a sibling ".secure.db" file. Third, that file
 * is validated, and finally File.Replace swaps it in while keeping a timestamped backup of the
 * original. The temporary and secure files are deleted in every outcome, and errors are logged and
 * rethrown.
 */
using System;
using System.Data.SQLite;
using System.IO;
using ObnoTec.Helpers.DatabaseEncryptionAnalyzer;

namespace ObnoTec.Helpers
{
    public static class DatabaseMigrator
    {
        // Migriert eine Datenbank von RC4 zu SQLCipher
        // WICHTIG: newPassword MUSS bereits aus einem Master Key abgeleitet sein!
        public static string Migrate(string databaseFile, string legacyPassword, string newPassword, Action<string> logger = null)
        {
            // Messages are dropped when no logger is given.
            void Log(string msg) => logger?.Invoke(msg);

            // A null or empty newPassword throws before any file is created or touched.
            if (string.IsNullOrEmpty(newPassword))
            {
                throw new ArgumentNullException(nameof(newPassword), "newPassword must be provided. It should be a password derived from Master Key, not a random password.");
            }

            Log($"Using provided password for SQLCipher migration (derived from Master Key)");

            // ChangeExtension swaps only the last extension, so data.db becomes data.secure.db
            // beside the original. The backup name appends ".backup_" and the local time,
            // formatted as yyyyMMdd_HHmmss, to the full file name.
            string secureFile = Path.ChangeExtension(databaseFile, ".secure.db");
            string backupFile = databaseFile + ".backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // GetTempFileName creates an empty file immediately, and the finally block removes it
            // whatever happens.
            string tempFile = Path.GetTempFileName();

            try
            {
                // 1. Schritt: RC4 → Normale SQLite kopieren
                Log("Opening old encrypted database...");
                var oldConnectionString = new SQLiteConnectionStringBuilder
                {
                    DataSource = databaseFile,
                    Password = legacyPassword
                };

                using (var oldConnection = new SQLiteConnection(oldConnectionString.ConnectionString))
                {
                    oldConnection.Open();

                    // Backup zu unverschlüsselter Datei
                    using (var tempConnection = new SQLiteConnection($"Data Source={tempFile}"))
                    {
                        tempConnection.Open();
                        // Backing up through the legacy-keyed connection into a connection without
                        // a password yields the plain copy that the encryption step reads.
                        oldConnection.BackupDatabase(tempConnection, "main", "main", -1, null, 0);
                    }
                }

                // 2. Schritt: Normale SQLite → SQLCipher verschlüsseln
                Log("Encrypting to SQLCipher...");
                SQLCipherEncryptionHelper.EncryptDatabase(tempFile, secureFile, newPassword);

                // 3. Schritt: Neue Datei validieren
                Log("Validating migrated database...");
                if (ValidateMigratedDatabase(secureFile, newPassword))
                {
                    // 4. Schritt: Alte Datei ersetzen
                    GC.Collect();
                    // Running pending finalizers and clearing both providers' connection pools
                    // keeps lingering connections from holding the files when they are swapped.
                    GC.WaitForPendingFinalizers();

                    // Connection Pools leeren (beide Provider)
                    System.Data.SQLite.SQLiteConnection.ClearAllPools();
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                    // Original durch migrierte Datei ersetzen
                    File.Replace(secureFile, databaseFile, backupFile, true);

                    // File.Replace has moved the secure file over the original and kept the
                    // original under backupFile, so the finally block finds no secure file left to
                    // delete.
                    Log("Migration completed successfully!");
                    Log("Backup of old database: " + backupFile);

                    // Return the password that was used for encryption
                    return newPassword;
                }
                else
                {
                    // A failed validation is thrown so it passes through the same logging and
                    // cleanup as any other error.
                    throw new InvalidOperationException("Validation of migrated database failed");
                }
            }
            catch (Exception ex)
            {
                Log("Error during migration: " + ex.Message);

                // Cleanup bei Fehler
                if (File.Exists(backupFile) && !File.Exists(databaseFile))
                {
                    // Before the swap the original is still in place, so this restore can apply
                    // only to failures during or after File.Replace; the backup is moved back only
                    // if it exists and the original does not.
                    File.Move(backupFile, databaseFile);
                }

                throw;
            }
            finally
            {
                if (File.Exists(tempFile)) File.Delete(tempFile);
                if (File.Exists(secureFile)) File.Delete(secureFile);
            }
        }

        /// <summary>
        /// Opens through CipherDataSource with the password and requires at least one table. Zero
        /// tables, or any exception such as one caused by a wrong key, gives false and fails the
        /// migration.
        /// </summary>
        private static bool ValidateMigratedDatabase(string secureFile, string password)
        {
            try
            {
                // Verwende Microsoft.Data.Sqlite für moderne SQLCipher
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={ObnoTec.Data.SQLiteDatabase.CipherDataSource(secureFile, password)};Password={password}"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table';";
                        var tableCount = Convert.ToInt32(command.ExecuteScalar());

                        // Mindestens eine Tabelle sollte vorhanden sein
                        return tableCount > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
