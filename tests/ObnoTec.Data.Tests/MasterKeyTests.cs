/*
 * Checks how SecureConfigurationManager derives the database and default admin passwords from the
 * master key. It also checks where the key is found after Reset, in the environment variable or
 * the machine key store. Finally it tests how RecoveryKeyManager stores the key in a file opened
 * only with the right PIN. Each test takes its key from a TestDatabase fixture created without a
 * database.
 */
using System.Security.Cryptography;
using Xunit;

namespace ObnoTec.Data.Tests;

public class MasterKeyTests
{
    [Fact]
    public void PasswordsDerivedFromTheEnvironmentKeyAreStable()
    {
        using var t = new TestDatabase(create: false);
        var password = SecureConfigurationManager.DatabasePassword;
        var admin = SecureConfigurationManager.DefaultAdminPassword;
        // After Reset the password is obtained again and must match, so derivation gives the same
        // result for the same key.
        SecureConfigurationManager.Reset();

        Assert.Equal(password, SecureConfigurationManager.DatabasePassword);
        Assert.Equal(password, SecureConfigurationManager.DeriveDatabasePasswordForMasterKey(t.MasterKey));
        Assert.Equal(admin, SecureConfigurationManager.DeriveDefaultAdminPasswordForMasterKey(t.MasterKey));
        // The admin and database passwords come from the same key, yet they must differ.
        Assert.NotEqual(password, admin);
        Assert.True(SecureConfigurationManager.TryValidateMasterKeyEnvironmentVariable(EnvironmentVariableTarget.Process, out _));
        Assert.True(SecureConfigurationManager.TryExportMasterKeyForBackup(out var exported));
        Assert.Equal(t.MasterKey, exported);

        // A new key must yield a different database password.
        t.UseNewMasterKey();
        Assert.NotEqual(password, SecureConfigurationManager.DatabasePassword);
    }

    [Fact]
    public void MachineKeyStoreServesTheKeyWithoutTheVariable()
    {
        using var t = new TestDatabase(create: false);
        // No machine key store exists yet, and the message says "not found".
        Assert.False(SecureConfigurationManager.TryValidateMachineKeyStore(out var missing));
        Assert.Contains("not found", missing);

        Assert.True(SecureConfigurationManager.TryEnsureMachineKeyStoreFromActiveKey(out _));
        // An invalid variable is not skipped in favour of the store: validation fails and
        // Initialize throws CryptographicException.
        Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, "not a key");
        SecureConfigurationManager.Reset();
        Assert.False(SecureConfigurationManager.TryValidateMasterKeyEnvironmentVariable(EnvironmentVariableTarget.Process, out _));
        Assert.Throws<CryptographicException>(() => SecureConfigurationManager.Initialize(true, false, true));

        // With the variable removed, the key comes from the machine store written above, giving
        // the same password as before.
        Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, null);
        SecureConfigurationManager.Reset();
        Assert.Equal(SecureConfigurationManager.DeriveDatabasePasswordForMasterKey(t.MasterKey), SecureConfigurationManager.DatabasePassword);
    }

    [Fact]
    public void RecoveryFileNeedsTheRightPin()
    {
        using var t = new TestDatabase(create: false);
        var file = Path.Combine(t.Folder, "RecoveryKey.ntrk");
        // The recovery file is written with PIN 1234 into the fixture folder.
        RecoveryKeyManager.CreateRecoveryKey(t.MasterKey, "1234", file);

        Assert.Equal(t.MasterKey, RecoveryKeyManager.RecoverMasterKey(file, "1234"));
        Assert.Throws<CryptographicException>(() => RecoveryKeyManager.RecoverMasterKey(file, "4321"));
        // Ten zero bytes replace the file, so it no longer holds a readable recovery record.
        File.WriteAllBytes(file, new byte[10]);
        Assert.Throws<CryptographicException>(() => RecoveryKeyManager.RecoverMasterKey(file, "1234"));
        Assert.Throws<FileNotFoundException>(() => RecoveryKeyManager.RecoverMasterKey(file + ".missing", "1234"));
        Assert.Throws<ArgumentException>(() => RecoveryKeyManager.CreateRecoveryKey(new byte[16], "1234", file));
    }
}
