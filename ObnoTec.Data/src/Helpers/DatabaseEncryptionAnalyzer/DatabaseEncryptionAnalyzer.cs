/*
 * Works out how a SQLite database file is protected and converts between protections.
 * AnalyzeDatabase first tries a plain open with System.Data.SQLite and then with
 * Microsoft.Data.Sqlite. If both fail, it inspects the first 32 header bytes, and with a password
 * it tests that password first as a System.Data.SQLite password (RC4 legacy) and then as a
 * SQLCipher key, recording the outcome in a DatabaseInfo. SQLCipherEncryptionHelper rebuilds a
 * plain database table by table in a new SQLCipher file, and LegacySQLiteEncryptionHelper writes
 * an unencrypted copy of a System.Data.SQLite password-protected file through the backup API. Each
 * probe opens and disposes its own connection or stream, so the classes share no state.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using System.IO;
using System.Linq;

namespace ObnoTec.Helpers.DatabaseEncryptionAnalyzer
{
    /// <summary>
    /// Filled in by AnalyzeDatabase; PasswordVerified and DetectedPassword are set only when a
    /// supplied test password actually opened the file.
    /// </summary>
    public class DatabaseInfo
    {
        public string FilePath { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public DatabaseStatus Status { get; set; }
        public bool PasswordVerified { get; set; }
        public string DetectedPassword { get; set; }

        /// <summary>
        /// True only for RequiresLegacyDecryption, which AnalyzeDatabase sets only after the RC4
        /// probe succeeds with the test password.
        /// </summary>
        public bool RequiresMigration => Status == DatabaseStatus.RequiresLegacyDecryption;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"File: {Path.GetFileName(FilePath)}");
            sb.AppendLine($"Status: {Status}");
            sb.AppendLine($"Encryption type: {EncryptionType}");

            // The password line appears only for a verified, non-empty password, so an unverified
            // guess is not printed.
            if (PasswordVerified && !string.IsNullOrEmpty(DetectedPassword))
            {
                sb.AppendLine($"Password: {DetectedPassword}");
            }

            if (RequiresMigration)
            {
                sb.AppendLine("⚠️ Requires migration from RC4 to SQLCipher");
            }

            return sb.ToString();
        }
    }

    public static class DatabaseEncryptionAnalyzer
    {
        /// <summary>
        /// Never throws for a missing file; it reports that through Status instead. Checks run in a
        /// fixed order: existence, size, a plain open with either provider, header heuristics, then
        /// the optional password, and the first conclusive step returns. A null or empty
        /// testPassword skips the password tests entirely.
        /// </summary>
        public static DatabaseInfo AnalyzeDatabase(string filePath, string testPassword = null)
        {
            var info = new DatabaseInfo { FilePath = filePath };

            if (!File.Exists(filePath))
            {
                // EncryptionType is left at its default enum value here.
                info.Status = DatabaseStatus.FileNotFound;
                return info;
            }

            // Check file size
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length == 0)
            {
                // A zero-byte file is reported as unencrypted without being opened, since SQLite
                // treats such a file as an empty database.
                info.Status = DatabaseStatus.AccessibleNoPassword;
                info.EncryptionType = EncryptionType.None;
                return info;
            }

            // First try to read without password
            if (TryOpenWithSystemSQLite(filePath) || TryOpenWithMicrosoftSqlite(filePath))
            {
                // The || short-circuits, so Microsoft.Data.Sqlite is tried only when
                // System.Data.SQLite fails; success with either provider counts as unencrypted.
                info.Status = DatabaseStatus.AccessibleNoPassword;
                info.EncryptionType = EncryptionType.None;
                return info;
            }

            // If we get here, the DB is either encrypted or corrupted
            // Check header only if file is large enough
            if (fileInfo.Length >= 512)
            {
                // Only reached for files of at least 512 bytes that neither provider could read;
                // smaller ones fall to the Corrupted branch below.
                bool isSQLCipherHeader = IsSQLCipherDatabase(filePath);

                if (isSQLCipherHeader)
                {
                    // This header verdict is only preliminary; a working test password below can
                    // overwrite it.
                    info.Status = DatabaseStatus.RequiresSQLCipherPassword;
                    info.EncryptionType = EncryptionType.SQLCipher;
                }
                else
                {
                    info.Status = DatabaseStatus.RequiresPassword;
                    info.EncryptionType = EncryptionType.EncryptedUnknown;
                }

                // If a password was given, test it
                if (!string.IsNullOrEmpty(testPassword))
                {
                    // Test RC4
                    if (TryOpenWithRC4(filePath, testPassword))
                    {
                        // RC4 is tried before SQLCipher, so a password that opens the file with
                        // System.Data.SQLite marks it as legacy and makes RequiresMigration true.
                        // If neither probe succeeds, the header-based status stays and
                        // PasswordVerified remains false.
                        info.Status = DatabaseStatus.RequiresLegacyDecryption;
                        info.EncryptionType = EncryptionType.RC4Legacy;
                        info.PasswordVerified = true;
                        info.DetectedPassword = testPassword;
                    }
                    // Test SQLCipher
                    else if (TryOpenWithSQLCipher(filePath, testPassword))
                    {
                        // A working key here can replace an EncryptedUnknown header verdict with
                        // SQLCipher.
                        info.Status = DatabaseStatus.RequiresSQLCipherPassword;
                        info.EncryptionType = EncryptionType.SQLCipher;
                        info.PasswordVerified = true;
                        info.DetectedPassword = testPassword;
                    }
                }
            }
            else
            {
                // File too small to be a valid database
                info.Status = DatabaseStatus.Corrupted;
                // Files under 512 bytes that no provider could open are taken as damaged rather
                // than encrypted.
                info.EncryptionType = EncryptionType.EncryptedUnknown;
            }

            return info;
        }

        /// <summary>
        /// Any exception, including a failed open, yields false. The query reads sqlite_master, so
        /// a file whose pages SQLite cannot interpret fails here even if Open itself returned.
        /// </summary>
        private static bool TryOpenWithSystemSQLite(string filePath)
        {
            try
            {
                using (var connection = new System.Data.SQLite.SQLiteConnection($"Data Source={filePath}"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                        command.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same probe through Microsoft.Data.Sqlite; AnalyzeDatabase uses it only as the fallback
        /// after System.Data.SQLite fails.
        /// </summary>
        private static bool TryOpenWithMicrosoftSqlite(string filePath)
        {
            try
            {
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={filePath}"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                        command.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the password through SQLiteConnectionStringBuilder.Password, which is
        /// System.Data.SQLite's own password option. Reading sqlite_master confirms the key, and
        /// any exception means the password or the format did not match.
        /// </summary>
        private static bool TryOpenWithRC4(string filePath, string password)
        {
            try
            {
                var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder
                {
                    DataSource = filePath,
                    Password = password
                };

                using (var connection = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT name FROM sqlite_master LIMIT 1;";
                        command.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the data source with SQLiteDatabase.CipherDataSource from the same path and
        /// password, and also sets Password. It then confirms the key by reading sqlite_master; any
        /// exception yields false.
        /// </summary>
        private static bool TryOpenWithSQLCipher(string filePath, string password)
        {
            try
            {
                var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = ObnoTec.Data.SQLiteDatabase.CipherDataSource(filePath, password),
                    Password = password
                };

                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString()))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT name FROM sqlite_master LIMIT 1;";
                        command.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the first 13 of 16 bytes with the SQLite magic text, so the version digit and
        /// terminator are not checked. A file under 16 bytes, or any read error, yields false.
        /// </summary>
        private static bool HasValidSQLiteHeader(string filePath)
        {
            try
            {
                byte[] header = new byte[16];
                using (var stream = File.OpenRead(filePath))
                {
                    if (stream.Read(header, 0, 16) < 16)
                        return false;
                }

                // SQLite Header: "SQLite format 3\0"
                string headerText = Encoding.ASCII.GetString(header, 0, 13);
                return headerText == "SQLite format";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so a file already open for writing elsewhere can still be
        /// read. A file without the SQLite magic text in its first 13 bytes counts as SQLCipher.
        /// With it, bytes 16 to 31 are scored as text, and fewer than 8 printable bytes out of
        /// those 16 counts as encrypted; for example, 5 printable bytes gives true and 8 gives
        /// false.
        /// </summary>
        private static bool IsSQLCipherDatabase(string filePath)
        {
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] header = new byte[32];
                    if (fileStream.Read(header, 0, 32) < 32)
                        return false;

                    // Check if it's NOT a normal SQLite file
                    // Normal SQLite: "SQLite format 3\0" followed by specific structure
                    string headerText = Encoding.ASCII.GetString(header, 0, 13);
                    bool isSQLiteHeader = headerText == "SQLite format";

                    if (isSQLiteHeader)
                    {
                        // SQLCipher files also have SQLite header but are encrypted after header
                        // Check for signs of encryption (high entropy in the data portion)
                        int printableChars = 0;
                        for (int i = 16; i < 32; i++)
                        {
                            byte b = header[i];
                            // Printable means visible ASCII from 32 to 126, plus tab, line feed
                            // and carriage return.
                            if ((b >= 32 && b <= 126) || b == 9 || b == 10 || b == 13)
                                printableChars++;
                        }

                        // If less than 50% is printable text, it's probably encrypted
                        return printableChars < 8;
                    }

                    // If not SQLite header, it might be SQLCipher
                    return true;
                }
            }
            catch
            {
                // A read failure yields false, as does a file under 32 bytes. AnalyzeDatabase
                // turns false into RequiresPassword with EncryptedUnknown.
                return false;
            }
        }
    }

    /// <summary>
    /// Produces SQLCipher-encrypted copies of plain databases through Microsoft.Data.Sqlite and
    /// checks passwords against them.
    /// </summary>
    public static class SQLCipherEncryptionHelper
    {
        /// <summary>
        /// Throws FileNotFoundException for a missing source, and deletes any existing target first
        /// so the copy starts from an empty file. The target is opened through
        /// SQLiteDatabase.CipherDataSource with the password, and each user table is created from
        /// its stored CREATE statement before its rows are copied. On any error the partial target
        /// is deleted and the exception is rethrown unchanged.
        /// </summary>
        public static void EncryptDatabase(string sourceDbPath, string targetDbPath, string password)
        {
            if (!File.Exists(sourceDbPath))
                throw new FileNotFoundException($"Database not found: {sourceDbPath}");

            // Alte Ziel-Datei löschen falls vorhanden
            if (File.Exists(targetDbPath))
                File.Delete(targetDbPath);

            try
            {
                // Open original (unverschlüsselt)
                using (var sourceConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sourceDbPath}"))
                {
                    sourceConnection.Open();

                    // Erstelle verschlüsselte Datenbank
                    using (var destConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={ObnoTec.Data.SQLiteDatabase.CipherDataSource(targetDbPath, password)};Password={password}"))
                    {
                        destConnection.Open();

                        // Alle Tabellen holen
                        var tableNames = GetTableNames(sourceConnection);

                        // Tabellen kopieren
                        foreach (var tableName in tableNames)
                        {
                            // Structure comes first so that the INSERT statements of the data copy
                            // have a table to write into.
                            CopyTableStructure(sourceConnection, destConnection, tableName);
                            CopyTableData(sourceConnection, destConnection, tableName);
                        }

                        destConnection.Close();
                    }

                    sourceConnection.Close();
                }

                Console.WriteLine($"Database was successfully encrypted: {targetDbPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during database encryption: {ex.Message}");
                // Deleting the half-written target means a failed run does not leave a file that
                // looks like a finished encrypted copy; throw; keeps the original stack trace.
                if (File.Exists(targetDbPath)) File.Delete(targetDbPath);
                throw;
            }
        }

        /// <summary>
        /// Names starting with sqlite_ are skipped, which leaves out SQLite's internal tables.
        /// </summary>
        private static List<string> GetTableNames(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            var tables = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }
            return tables;
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded quote, so names containing spaces
        /// or quotes stay valid SQL; for example, my"tab becomes "my""tab".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Looks up the table's original CREATE statement by parameterized name and runs it
        /// verbatim on the target. A null or empty statement skips the table without error.
        /// </summary>
        private static void CopyTableStructure(
            Microsoft.Data.Sqlite.SqliteConnection source,
            Microsoft.Data.Sqlite.SqliteConnection target,
            string tableName)
        {
            using (var command = source.CreateCommand())
            {
                command.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name=@name";
                command.Parameters.AddWithValue("@name", tableName);
                var createSql = command.ExecuteScalar()?.ToString();

                if (!string.IsNullOrEmpty(createSql))
                {
                    using (var targetCmd = target.CreateCommand())
                    {
                        targetCmd.CommandText = createSql;
                        targetCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private static void CopyTableData(
            Microsoft.Data.Sqlite.SqliteConnection source,
            Microsoft.Data.Sqlite.SqliteConnection target,
            string tableName)
        {
            using (var selectCmd = source.CreateCommand())
            {
                selectCmd.CommandText = $"SELECT * FROM {QuoteIdentifier(tableName)}";

                using (var reader = selectCmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        var columns = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            columns.Add(reader.GetName(i));
                        }

                        string columnList = string.Join(", ", columns.Select(QuoteIdentifier));
                        string paramList = string.Join(", ", columns.Select(c => $"@{c}"));

                        string insertSql = $"INSERT INTO {QuoteIdentifier(tableName)} ({columnList}) VALUES ({paramList})";

                        using (var insertCmd = target.CreateCommand())
                        {
                            insertCmd.CommandText = insertSql;

                            // Parameter hinzufügen
                            foreach (var col in columns)
                            {
                                // Each parameter is declared once with SqliteType.Text, and only
                                // its Value changes from row to row.
                                insertCmd.Parameters.Add($"@{col}", Microsoft.Data.Sqlite.SqliteType.Text);
                            }

                            while (reader.Read())
                            {
                                for (int i = 0; i < columns.Count; i++)
                                {
                                    // NULL columns pass through null and back to DBNull.Value, so
                                    // they bind as SQL NULL. Every value is overwritten on each
                                    // row, so nothing carries over from the previous row.
                                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                    insertCmd.Parameters[$"@{columns[i]}"].Value = value ?? DBNull.Value;
                                }
                                insertCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true only if the file opens through CipherDataSource with the password and
        /// sqlite_master can be read. Any exception, such as one caused by a wrong key, returns
        /// false.
        /// </summary>
        public static bool VerifyEncryptedDatabase(string dbPath, string password)
        {
            try
            {
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={ObnoTec.Data.SQLiteDatabase.CipherDataSource(dbPath, password)};Password={password}"))
                {
                    connection.Open();

                    // Wenn wir hier ankommen, ist das Passwort korrekt
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                        command.ExecuteScalar();
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Writes unencrypted copies of databases opened with System.Data.SQLite, with or without its
    /// password, and classifies files as encrypted or not.
    /// </summary>
    public static class LegacySQLiteEncryptionHelper
    {
        /// <summary>
        /// Bad arguments throw, but once copying starts every failure is logged and returns false.
        /// An existing output file is deleted first, and a null password opens the input without
        /// one. The backup copies the main database into a fresh file whose connection has no
        /// password; a failed run deletes the partial output and ignores errors from that delete.
        /// </summary>
        public static bool DecryptDatabaseFile(
            string inputDbPath,
            string outputPath,
            string password = null)
        {
            if (string.IsNullOrEmpty(inputDbPath))
                throw new ArgumentException("Input database path cannot be null or empty", nameof(inputDbPath));

            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Output database path cannot be null or empty", nameof(outputPath));

            if (!File.Exists(inputDbPath))
                throw new FileNotFoundException("Input database file not found", inputDbPath);

            try
            {
                // Entferne Ausgabedatei falls vorhanden
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                // Verbindungsstring mit ggf. Passwort konstruieren

                var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder
                {
                    DataSource = inputDbPath,
                    Password = password,
                    JournalMode = SQLiteJournalModeEnum.Wal // Verbesserte Performance
                };
                using (var connection = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString))
                {
                    connection.Open();

                    // Kopiere die Datenbank
                    using (var destConnection = new System.Data.SQLite.SQLiteConnection($"Data Source={outputPath}"))
                    {
                        destConnection.Open();
                        // Passing -1 copies all pages in a single step, with no progress callback
                        // and no retry delay.
                        connection.BackupDatabase(destConnection, "main", "main", -1, null, 0);
                    }
                }

                Console.WriteLine($"Decrypted copy saved as: {outputPath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error while saving decrypted copy: {ex.Message}");

                // Cleanup bei Fehler
                if (File.Exists(outputPath))
                {
                    try { File.Delete(outputPath); } catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Saves a decrypted copy of an already open encrypted SQLite database
        /// </summary>
        public static bool DecryptDatabaseFile(System.Data.SQLite.SQLiteConnection connection, string outputPath = null)
        {
            if (connection == null || connection.State != System.Data.ConnectionState.Open)
                throw new ArgumentException("Connection must be valid and open", nameof(connection));

            try
            {
                // Entferne Ausgabedatei falls vorhanden
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                using (var destConnection = new System.Data.SQLite.SQLiteConnection($"Data Source={outputPath}"))
                {
                    destConnection.Open();
                    connection.BackupDatabase(destConnection, "main", "main", -1, null, 0);
                }

                Console.WriteLine($"Decrypted copy saved as: {outputPath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error while saving decrypted copy: {ex.Message}");

                // Cleanup bei Fehler
                if (File.Exists(outputPath))
                {
                    try { File.Delete(outputPath); } catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Überprüft ob eine Datenbankdatei verschlüsselt ist
        /// </summary>
        public static DatabaseEncryptionStatus CheckDatabaseEncryption(string filePath)
        {
            if (!File.Exists(filePath))
                return DatabaseEncryptionStatus.FileNotFound;

            // Erste Überprüfung: SQLite Header prüfen
            if (IsEncryptedByHeader(filePath))
                return DatabaseEncryptionStatus.Encrypted;

            // Zweiter Versuchscheck: Versuche normal zu öffnen
            try
            {
                using (var connection = new System.Data.SQLite.SQLiteConnection($"Data Source={filePath}"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT name FROM sqlite_master LIMIT 1";
                        command.ExecuteScalar();
                    }
                    return DatabaseEncryptionStatus.NotEncrypted;
                }
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                if (ex.Message.Contains("file is encrypted") ||
                    ex.Message.Contains("not a database") ||
                    ex.ErrorCode == 26)
                {
                    return DatabaseEncryptionStatus.Encrypted;
                }
                return DatabaseEncryptionStatus.Corrupted;
            }
            catch (Exception)
            {
                return DatabaseEncryptionStatus.Unknown;
            }
        }

        /// <summary>
        /// True only when at least 16 bytes are present and they do not start with the 15-character
        /// SQLite magic text. Short files and read errors return false, so the open attempt
        /// decides.
        /// </summary>
        private static bool IsEncryptedByHeader(string filePath)
        {
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length < 16)
                        return false;

                    byte[] header = new byte[16];
                    fs.Read(header, 0, 16);

                    // SQLite-Datenbanken haben normalerweise "SQLite format 3" im Header
                    string headerText = Encoding.ASCII.GetString(header);
                    return !headerText.StartsWith("SQLite format 3");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nested inside LegacySQLiteEncryptionHelper, so other code refers to it through the class
        /// name; it is separate from the DatabaseStatus that AnalyzeDatabase uses.
        /// </summary>
        public enum DatabaseEncryptionStatus
        {
            NotEncrypted,
            Encrypted,
            FileNotFound,
            Corrupted,
            Unknown
        }
    }
}
