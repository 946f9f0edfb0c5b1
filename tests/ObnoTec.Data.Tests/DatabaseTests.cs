/*
 * Tests the Database layer against a TestDatabase fixture with its own folder, file and master
 * key. It covers creation with SQLCipher encryption and seed rows, key mismatch, schema upgrade,
 * and file analysis. It also covers backup and restore, merging, encrypting a plain copy, and
 * attribute-mapped column names. The database is closed before its file is read or analysed from
 * outside, and reopened through the fixture. SqliteConnection.ClearAllPools runs after plain files
 * are written, so no pooled connection keeps them open.
 */
using ObnoTec.Helpers.DatabaseEncryptionAnalyzer;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using Xunit;

namespace ObnoTec.Data.Tests;

public class DatabaseTests
{
    [Fact]
    public void NewDatabaseIsEncryptedAndReopensWithItsStandardData()
    {
        using var t = new TestDatabase();
        var db = Database.Instance;

        Assert.Equal(Database.Version, db.GetDatabaseVersion());
        Assert.Equal(EncryptionType.SQLCipher, db.EncryptionType);
        // A new file is seeded with 11 pain types, the conditions None and NotSelected, and one
        // default patient with id 0~.
        Assert.Equal(11, db.QueryAll<PainType>().Count());
        Assert.Equal(new[] { "None", "NotSelected" }, db.QueryAll<Condition>().Select(c => c.Name));
        Assert.Equal("0~", db.QueryRow<Patient>("SELECT * FROM patients WHERE isdefault=?", true).PatientId);
        t.Close();

        // A plain SQLite file starts with the 16-byte header "SQLite format 3" plus a zero byte.
        // An encrypted file must not show that text in its first 15 bytes.
        var header = System.Text.Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(t.File), 0, 15);
        Assert.NotEqual("SQLite format 3", header);
        Assert.Equal(DatabaseStatus.RequiresSQLCipherPassword, DatabaseEncryptionAnalyzer.AnalyzeDatabase(t.File).Status);
        Assert.True(SQLCipherEncryptionHelper.VerifyEncryptedDatabase(t.File, SecureConfigurationManager.DatabasePassword));
        using var sqlcipher = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={t.File}");
        sqlcipher.Open();
        using var key = sqlcipher.CreateCommand();
        key.CommandText = $"PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA key='{SecureConfigurationManager.DatabasePassword}'";
        key.ExecuteNonQuery();
        key.CommandText = "SELECT COUNT(*) FROM patients";
        // ExecuteScalar returns SQLite integers as long, hence 1L: only the seeded default patient
        // exists.
        Assert.Equal(1L, key.ExecuteScalar());
    }

    [Fact]
    public void AnotherMasterKeyIsRefusedAsPasswordRelated()
    {
        using var t = new TestDatabase();
        t.Close();
        // The master key is swapped while the database is closed, so the key the file was written
        // with is no longer the active one.
        t.UseNewMasterKey();

        // Open is expected to fail as a password problem after two attempts.
        var x = Assert.Throws<DatabaseKeyMismatchException>(() => t.Open());
        Assert.True(x.IsPasswordRelated);
        Assert.Equal(2, x.AttemptCount);
    }

    [Fact]
    public void OldDatabaseIsUpdatedKeepingItsRows()
    {
        using var t = new TestDatabase();
        var db = Database.Instance;
        // The users table is rebuilt in an older shape with one row, and the version is set to
        // 5.0.119. CheckDatabaseVersion then has to upgrade a database that holds data.
        db.Execute("DROP TABLE users");
        db.Execute("CREATE TABLE users (id integer primary key autoincrement, login text, password text, name text)");
        db.Execute("INSERT INTO users (login, password, name) VALUES (?, ?, ?)", "anna", PasswordHelper.HashPassword("pw"), "Anna");
        db.SetDatabaseVersion("5.0.119");

        DatabaseHelper.CheckDatabaseVersion(db);

        Assert.Equal(Database.Version, db.GetDatabaseVersion());
        db.CheckDatabaseIntegrity();
        Assert.Equal("Anna", db.QueryAll<User>().Single().Name);
        // Dropping referrers must make the integrity check throw ApplicationException, so the
        // check is not a no-op.
        Assert.Throws<ApplicationException>(() => { db.Execute("DROP TABLE referrers"); db.CheckDatabaseIntegrity(); });
    }

    [Fact]
    public void AnalyzerTellsPlainEncryptedAndForeignFilesApart()
    {
        using var t = new TestDatabase();
        t.Close();
        var plain = Path.Combine(t.Folder, "plain.db");
        // A null password creates an unencrypted file. ClearAllPools then drops pooled connections
        // before the analyzer reads the file.
        Database.CreateNewDatabase(plain, null, false);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var text = Path.Combine(t.Folder, "notes.txt");
        System.IO.File.WriteAllText(text, "not a database");

        var plainInfo = DatabaseEncryptionAnalyzer.AnalyzeDatabase(plain);
        // Only the encrypted file is analysed with a password, which is what lets PasswordVerified
        // come back true.
        var encrypted = DatabaseEncryptionAnalyzer.AnalyzeDatabase(t.File, SecureConfigurationManager.DatabasePassword);

        Assert.Equal((DatabaseStatus.AccessibleNoPassword, EncryptionType.None), (plainInfo.Status, plainInfo.EncryptionType));
        Assert.Equal((DatabaseStatus.RequiresSQLCipherPassword, EncryptionType.SQLCipher, true), (encrypted.Status, encrypted.EncryptionType, encrypted.PasswordVerified));
        // A text file is reported as Corrupted, not as plain or encrypted.
        Assert.Equal(DatabaseStatus.Corrupted, DatabaseEncryptionAnalyzer.AnalyzeDatabase(text).Status);
    }

    [Fact]
    public void BackupRestoresTheContentAtBackupTime()
    {
        using var t = new TestDatabase();
        var patients = new Repositories.PatientRepository();
        patients.Add(new Patient { PatientId = "1", FirstName = "Before" });
        t.Close();
        var zip = Path.Combine(t.Folder, "backup.zip");
        // The backup is taken while the database is closed; patient 2 is added only afterwards.
        BackupHelper.Backup(zip, t.Folder);

        t.Open();
        patients.Add(new Patient { PatientId = "2", FirstName = "After" });
        t.Close();
        BackupHelper.Restore(zip, t.Folder);

        t.Open();
        Assert.Equal(new[] { "Before", "Bob" }, patients.GetAll().Select(p => p.FirstName).OrderBy(n => n));
    }

    [Fact]
    public void RestoreRejectsAForeignArchive()
    {
        using var t = new TestDatabase();
        var zip = Path.Combine(t.Folder, "other.zip");
        // The archive holds only an entry unrelated to the database.
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            archive.CreateEntry("evil.exe");

        Assert.Throws<InvalidOperationException>(() => BackupHelper.Restore(zip, t.Folder));
        // After the refused restore, the seeded default patient is still the only one.
        Assert.Single(Database.Instance.QueryAll<Patient>());
    }

    [Fact]
    public void MergeAddsTheOtherDatabaseOnce()
    {
        using var t = new TestDatabase();
        var srcFile = Path.Combine(t.Folder, "other.db");
        // The source is a second encrypted database created with the same password.
        Database.CreateNewDatabase(srcFile, SecureConfigurationManager.DatabasePassword, false);
        using var src = new Database(srcFile, SecureConfigurationManager.DatabasePassword);
        // The source patient reuses the default id 0~, which collides with the target's default
        // patient.
        var patient = new Patient { PatientId = "0~", FirstName = "Eve", Surname = "Other" };
        src.Insert(patient);
        var graph = new Graph { Channel1Emg = new[] { new Sample(0.1, 5) } };
        src.Insert(graph);
        // The session points at the patient and graph by their source row ids, which the merge
        // must remap.
        src.Insert(new WorkRestSession { PatientId = patient.Id, GraphId = graph.Id, Number = 1, Date = new DateTime(2024, 1, 2) });

        DatabaseHelper.MergeDatabase(Database.Instance, src);
        // Merging twice checks that rows already merged are not added again; Single below would
        // fail on a duplicate.
        DatabaseHelper.MergeDatabase(Database.Instance, src);

        var db = Database.Instance;
        var eve = db.QueryAll<Patient>().Single(p => p.FirstName == "Eve");
        // The colliding id gets the suffix _1, and the copy loses its default flag.
        Assert.Equal("0~_1", eve.PatientId);
        Assert.False(eve.IsDefault);
        var session = db.QueryAll<WorkRestSession>().Single();
        Assert.Equal(eve.Id, session.PatientId);
        Assert.Equal(graph.Channel1Emg, db.QueryById<Graph>(session.GraphId).Channel1Emg);
        // There are still two conditions, so seed rows present in both files are not duplicated.
        Assert.Equal(2, db.QueryAll<Condition>().Count());
    }

    [Fact]
    public void PlainCopyIsEncryptedWithItsBlobs()
    {
        // With create set to false, the fixture's file is produced only by EncryptDatabase below.
        using var t = new TestDatabase(create: false);
        var plain = Path.Combine(t.Folder, "plain.db");
        Database.CreateNewDatabase(plain, null, false);
        var graph = new Graph { Channel1Emg = new[] { new Sample(0.5, 12.5, SampleType.Work) } };
        using (var db = new Database(plain))
            db.Insert(graph);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // EncryptDatabase writes the plain file's content, blobs included, into the fixture's file
        // under the database password.
        SQLCipherEncryptionHelper.EncryptDatabase(plain, t.File, SecureConfigurationManager.DatabasePassword);

        Assert.True(SQLCipherEncryptionHelper.VerifyEncryptedDatabase(t.File, SecureConfigurationManager.DatabasePassword));
        Assert.False(SQLCipherEncryptionHelper.VerifyEncryptedDatabase(t.File, "wrong"));
        var encrypted = t.Open();
        Assert.Equal(graph.Channel1Emg, encrypted.QueryById<Graph>(graph.Id).Channel1Emg);
        Assert.Equal(Database.Version, encrypted.GetDatabaseVersion());
    }

    public class Renamed
    {
        /// <summary>
        /// ColumnName maps each property to a column whose name differs from the property's.
        /// </summary>
        [ObnoTec.Data.ColumnName("Renamed_Id")] public long Id { get; set; }
        [ObnoTec.Data.ColumnName("Body_Text")] public string Body { get; set; }
    }

    [Fact]
    public void ColumnNamesFromTheAttributeServeTheKeyAndTheRead()
    {
        using var t = new TestDatabase();
        var db = Database.Instance;
        db.CreateTable(typeof(Renamed));
        var first = new Renamed { Body = "a" };
        var second = new Renamed { Body = "b" };
        db.Insert(first);
        // Insert fills Id through the mapped key column. QueryById, Delete and DeleteById then
        // rely on the same mapping.
        db.Insert(second);

        Assert.Equal("a", db.QueryById<Renamed>(first.Id).Body);
        db.Delete(first);
        db.DeleteById<Renamed>(second.Id);
        Assert.Empty(db.QueryAll<Renamed>());
    }
}
