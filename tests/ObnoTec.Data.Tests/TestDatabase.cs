/*
 * Each instance works in its own temporary folder. The constructor points the key store into that
 * folder, puts a fresh random 32-byte master key into the environment variable, and by default
 * creates the database and opens it. Open assigns the global Database.Instance, which is why the
 * assembly attribute turns off parallel test runs. Dispose undoes the setup in reverse order: it
 * closes the database, releases pooled connections, clears the variable and deletes the folder.
 */
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoTec.Data.Tests;

/// <summary>
/// A temporary data folder with a master key in the environment variable and an encrypted
/// database opened as the program opens it (Database.Instance).
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("obnotec").FullName;
    public string File => Path.Combine(Folder, DatabaseHelper.DatabaseFileName);
    public byte[] MasterKey { get; private set; }

    public TestDatabase(bool create = true, bool ralveTro = false)
    {
        SecureConfigurationManager.MachineKeyStorePath = Path.Combine(Folder, "MasterKey.dat");
        UseNewMasterKey();
        if (create)
        {
            // ralveTro is passed on unchanged to CreateNewDatabase.
            Database.CreateNewDatabase(File, SecureConfigurationManager.DatabasePassword, ralveTro);
            Open();
        }
    }

    public void UseNewMasterKey()
    {
        MasterKey = RandomNumberGenerator.GetBytes(32);
        Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, Convert.ToBase64String(MasterKey));
        // Reset is called after the variable changes, so the configuration manager starts over
        // with the new key.
        SecureConfigurationManager.Reset();
    }

    public Database Open()
    {
        Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(File);
        DatabaseHelper.CheckDatabaseVersion(Database.Instance);
        Database.Instance.CheckDatabaseIntegrity();
        return Database.Instance;
    }

    public void Close()
    {
        // The TRUNCATE checkpoint copies the SQLite write-ahead log into the main file and empties
        // the log before the connection is disposed.
        Database.Instance?.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
        Database.Instance?.Dispose();
        Database.Instance = null;
    }

    public void Dispose()
    {
        Close();
        // Pooled connections could keep the database file open. Clearing the pools lets
        // Directory.Delete remove the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, null);
        SecureConfigurationManager.Reset();
        Directory.Delete(Folder, true);
    }
}
