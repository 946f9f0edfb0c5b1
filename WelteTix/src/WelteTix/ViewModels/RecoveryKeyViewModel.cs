/*
 * Drives a dialog that backs up the database master key into a PIN-protected recovery file or
 * restores it from one, and Mode chooses which half the dialog shows. Backup checks that a master
 * key is initialized, asks for a confirmed PIN and a save path, exports the 32-byte key and passes
 * it to RecoveryKeyManager. Restore asks for a file and a PIN, recovers the key, resets the
 * default admin's password in the local database, writes the key to the machine key store and the
 * user's Credential Manager, resets SecureConfigurationManager and closes the dialog. Both
 * operations hold IsLoading for their whole run and report every outcome through StatusMessage and
 * a message box.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Localization;
using WelteTix.Views;

namespace WelteTix.ViewModels
{
    /// <summary>
    /// Selects the sections the dialog shows: Full shows both backup and restore, and the other two
    /// values show one each.
    /// </summary>
    public enum RecoveryKeyMode
    {
        Full = 0,
        BackupOnly = 1,
        RestoreOnly = 2
    }

    public class RecoveryKeyViewModel : WindowViewModel<bool>
    {
        /// <summary>
        /// Defaults to BackupOnly, so a caller that never sets Mode gets the backup title, text and
        /// section.
        /// </summary>
        private RecoveryKeyMode _mode = RecoveryKeyMode.BackupOnly;

        public RecoveryKeyMode Mode
        {
            get => _mode;
            // The visibility flags, title and info text are computed from Mode and have no backing
            // fields, so each needs its own notification here or bound views keep showing the old
            // mode.
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    NotifyChange(() => Mode);
                    NotifyChange(() => IsBackupVisible);
                    NotifyChange(() => IsRestoreVisible);
                    NotifyChange(() => IsHeaderVisible);
                    NotifyChange(() => DialogTitle);
                    NotifyChange(() => DialogInfo);
                }
            }
        }

        private string _statusMessage;
        private bool _isLoading;
        /// <summary>
        /// Within this class only CreateRecoveryKey reads this flag, so restore runs whether or not
        /// a key is initialized.
        /// </summary>
        private bool _hasValidMasterKey;

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    NotifyChange(() => StatusMessage);
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
            if (_isLoading != value)
            {
                    _isLoading = value;
                    NotifyChange(() => IsLoading);
                }
            }
        }

        public bool HasValidMasterKey
        {
            get => _hasValidMasterKey;
            set
            {
                if (_hasValidMasterKey != value)
                {
                    _hasValidMasterKey = value;
                    NotifyChange(() => HasValidMasterKey);
                }
            }
        }

        public RecoveryKeyViewModel()
        {
            // Read once at construction and never refreshed, which is why CreateRecoveryKey checks
            // IsInitialized again after its prompts.
            HasValidMasterKey = SecureConfigurationManager.IsInitialized();

            if (HasValidMasterKey)
            {
                // Each Translate.String call falls back to the English literal when it returns
                // null.
                StatusMessage = Translate.String("RecoveryKeyReady") ??
                    "Recovery key system is ready.";
            }
            else
            {
                StatusMessage = Translate.String("MasterKeyNotInitialized") ??
                    "Master Key is not initialized. Initialize the application first.";
            }
        }

        public bool IsBackupVisible => Mode == RecoveryKeyMode.BackupOnly || Mode == RecoveryKeyMode.Full;
        public bool IsRestoreVisible => Mode == RecoveryKeyMode.RestoreOnly || Mode == RecoveryKeyMode.Full;
        /// <summary>
        /// The header is hidden only in RestoreOnly, so Full and BackupOnly both show it.
        /// </summary>
        public bool IsHeaderVisible => Mode != RecoveryKeyMode.RestoreOnly;

        public string DialogTitle
        {
            get
            {
                switch (Mode)
                {
                    case RecoveryKeyMode.BackupOnly:
                        return Translate.String("BackupMasterKey") ?? "Backup Master Key";
                    case RecoveryKeyMode.RestoreOnly:
                        return Translate.String("RestoreMasterKey") ?? "Restore Master Key";
                    default:
                        return Translate.String("MasterKeyRecovery") ?? "Master Key Recovery";
                }
            }
        }

        public string DialogInfo
        {
            get
            {
                switch (Mode)
                {
                    case RecoveryKeyMode.BackupOnly:
                        return Translate.String("BackupMasterKeyInfo") ??
                            "Create a secure backup of your Master Key. This backup can be used to restore database access in case of emergency.";
                    case RecoveryKeyMode.RestoreOnly:
                        return Translate.String("RestoreMasterKeyInfo") ??
                            "Restore your Master Key from a previously created backup file.";
                    default:
                        return Translate.String("RecoveryKeyInfo") ??
                            "Manage your Master Key recovery backup. This is essential for accessing your database in case of emergency.";
                }
            }
        }

        /// <summary>
        /// Creates a recovery key from the current Master Key.
        /// </summary>
        public void CreateRecoveryKey()
        {
            // Every cancel path sets a cancelled status and returns without an error box: a
            // dismissed dialog, a PIN that is empty or only whitespace, or no save path. The
            // finally block clears IsLoading on every path, including these early returns.
            if (!HasValidMasterKey)
            {
                Show.Warning("MasterKeyNotInitialized");
                return;
            }

            try
            {
                IsLoading = true;
                StatusMessage = Translate.String("CreatingRecoveryKey") ?? "Creating recovery key...";

                // Ask for PIN
                string pin = PromptForPIN("EnterPINForRecoveryKey", "CreateRecoveryKeyTitle", requireConfirmation: true);
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }
                // Trimming before the second check makes a PIN of only spaces, such as "   ",
                // count as a cancel. The file is created with the trimmed PIN, and restore trims
                // the same way, so stray spaces still match.
                pin = pin.Trim();
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                // Ask for save location via SaveFileDialog
                string fileName = $"RecoveryKey_{DateTime.Now:yyyy-MM-dd}";
                // The suggested name is RecoveryKey_ plus the current date in year-month-day form,
                // with the .ntrk extension. An empty result means the save dialog was cancelled.
                string recoveryFilePath = Show.SaveFileDialog(fileName, ".ntrk", "Recovery Key Files (*.ntrk)|*.ntrk|All Files (*.*)|*.*");
                if (string.IsNullOrEmpty(recoveryFilePath))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                // Get the Master Key
                if (!SecureConfigurationManager.IsInitialized())
                {
                    // This check repeats because HasValidMasterKey was captured when the dialog
                    // opened.
                    Show.Warning("MasterKeyNotInitialized");
                    return;
                }

                byte[] masterKey;
                // A false result leaves masterKey unusable, so the method returns before reading
                // it.
                if (!SecureConfigurationManager.TryExportMasterKeyForBackup(out masterKey))
                {
                    StatusMessage = Translate.String("MasterKeyNotFound") ?? "Master Key not found.";
                    Show.Warning("MasterKeyNotFound");
                    return;
                }

                // Create the recovery key
                if (masterKey.Length != 32)
                {
                    // Only a key of exactly 32 bytes is passed on. Any other length stops here
                    // with a warning, and no file is written.
                    StatusMessage = Translate.String("MasterKeyMustBe32Bytes") ?? "Master Key must be 32 bytes";
                    Show.Warning("MasterKeyMustBe32Bytes");
                    return;
                }

                // Receives the exported key, the trimmed PIN and the chosen path; any exception it
                // raises is handled by the catches below.
                RecoveryKeyManager.CreateRecoveryKey(masterKey, pin, recoveryFilePath);

                StatusMessage = string.Format(
                    Translate.String("RecoveryKeyCreatedSuccessfully") ??
                    "Recovery key created successfully at: {0}",
                    recoveryFilePath);

                Show.Notice("RecoveryKeyCreatedSuccessfully", recoveryFilePath);
            }
            catch (ArgumentException ax)
            {
                // ArgumentException messages are shown as they are, while any other exception gets
                // the translated generic text with its own message appended.
                StatusMessage = "Error: " + ax.Message;
                Show.Warning(ax.Message);
            }
            catch (Exception ex)
            {
                string genericError = Translate.String("ErrorFailedToCreateRecoveryKey") ??
                    "Failed to create recovery key";
                StatusMessage = "Error: " + genericError;
                Show.Warning(genericError + ": " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Restores the Master Key from a recovery key file.
        /// </summary>
        public void RestoreRecoveryKey()
        {
            // The order is file, then PIN, then recovery, so cancelling either prompt changes
            // nothing. Unlike backup, there is no HasValidMasterKey check here.
            try
            {
                IsLoading = true;
                StatusMessage = Translate.String("RestoringRecoveryKey") ?? "Restoring recovery key...";

                // Ask for recovery file
                string recoveryFilePath = Show.OpenFileDialog(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                    "Recovery Key Files (*.ntrk)|*.ntrk|All Files (*.*)|*.*");

                if (string.IsNullOrEmpty(recoveryFilePath))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                // Ask for PIN
                string pin = PromptForPIN("EnterPINForRecoveryRestore", "RestoreRecoveryKeyTitle", requireConfirmation: false);
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }
                pin = pin.Trim();
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                // Recover the Master Key
                byte[] recoveredMasterKey = RecoveryKeyManager.RecoverMasterKey(recoveryFilePath, pin);

                // The database admin reset runs before the machine key store is written. If
                // storing the key then fails, the generic catch reports it after the database has
                // already been updated.
                RestoreAdminAccess(recoveredMasterKey);

                // Update the machine key store so the service can access the recovered credentials
                string machineKeyStoreError;
                // A false result is turned into an exception, so it takes the generic error path
                // with the store's own message appended.
                if (!SecureConfigurationManager.TryStoreMachineKey(recoveredMasterKey, out machineKeyStoreError))
                {
                    throw new InvalidOperationException("Failed to update machine key store: " + machineKeyStoreError);
                }
                // The window reads the user's Credential Manager before the machine key store: the key goes there too
                WindowsCredentialManager.StoreMasterKey(recoveredMasterKey);

                // Reset to force re-initialization with new credentials after editor restart.
                SecureConfigurationManager.Reset();

                StatusMessage = Translate.String("RecoveryKeyRestoredSuccessfully") ??
                    "Master Key restored successfully from recovery file.";

                // Only this success path closes the dialog, by the call below. Every failure
                // leaves the dialog open for another attempt.
                Show.Notice("RecoveryKeyRestoredSuccessfully");

                // Close the dialog
                Close(true);
            }
            catch (CryptographicException)
            {
                // A CryptographicException from recovery is reported as a wrong PIN or a damaged
                // file; the two cases are not told apart.
                StatusMessage = Translate.String("InvalidPINOrCorruptedFile") ??
                    "Invalid PIN or corrupted recovery file.";
                Show.Warning("InvalidPINOrCorruptedFile");
            }
            catch (FileNotFoundException)
            {
                StatusMessage = Translate.String("RecoveryFileNotFound") ??
                    "Recovery file not found.";
                Show.Warning("RecoveryFileNotFound");
            }
            catch (Exception ex)
            {
                string genericError = Translate.String("ErrorFailedToRestoreRecoveryKey") ??
                    "Failed to restore recovery key";
                StatusMessage = "Error: " + genericError;
                Show.Warning(genericError + ": " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Recreates the admin account using the recovered Master Key.
        /// This allows the user to log in with the default admin credentials.
        /// </summary>
        private void RestoreAdminAccess(byte[] masterKey)
        {
            // Returns with no change when no database file exists. Otherwise it derives both the
            // database password and the default admin password from the recovered key, then opens
            // the database with the first. It then stores a fresh hash of the second for the
            // default admin login. Exceptions are not caught here, so they abort
            // RestoreRecoveryKey before the machine key store is written.
            if (!File.Exists(App.DatabaseFile))
                return;

            Database db = null;
            try
            {
                // Derive the database password from the master key
                string dbPassword = SecureConfigurationManager.DeriveDatabasePasswordForMasterKey(masterKey);
                string defaultAdminPassword = SecureConfigurationManager.DeriveDefaultAdminPasswordForMasterKey(masterKey);

                // Open the database
                db = new Database(App.DatabaseFile, dbPassword);
                DatabaseHelper.CheckDatabaseVersion(db);
                db.CheckDatabaseIntegrity();

                // Check if admin account exists
                string usersTable = db.TableName<ObnoTec.Models.User>();
                // NULLIF(x, '') IS NOT NULL holds only for a non-null, non-empty value, so the
                // query matches the admin login only when either column has a password. An admin
                // row with both columns empty or null is not matched, and the insert branch runs
                // instead.
                var adminUser = db.QueryRow<ObnoTec.Models.User>(
                    $"SELECT * FROM {usersTable} WHERE login=? AND (NULLIF(password, '') IS NOT NULL OR NULLIF(password_pbkdf2, '') IS NOT NULL)",
                    DatabaseHelper.DefaultAdminName);

                if (adminUser != null)
                {
                    // Uses the same hash arguments as the insert branch below, so both paths store
                    // the same kind of hash.
                    adminUser.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(
                        defaultAdminPassword, 10000, 16, 32);
                    // Clearing Password leaves PasswordPbkdf2 as the only stored password for this
                    // row.
                    adminUser.Password = null;
                    db.Update(adminUser);
                }
                else
                {
                    // Recreate admin account
                    ObnoTec.Models.User adminUserNew = new ObnoTec.Models.User
                    {
                        Login = DatabaseHelper.DefaultAdminName,
                        PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(
                            defaultAdminPassword, 10000, 16, 32),
                        Name = DatabaseHelper.DefaultAdminName,
                        IdNumber = "0"
                    };
                    db.Insert(adminUserNew);
                }
            }
            finally
            {
                // db stays null if password derivation or opening the database throws, so the
                // null-conditional call avoids a second exception hiding the first.
                db?.Dispose();
            }
        }

        /// <summary>
        /// Prompts the user for a PIN using the PinInputDialog.
        /// </summary>
        private string PromptForPIN(string translationKey, string titleKey, bool requireConfirmation = false)
        {
            // Returns the PIN text only when the dialog reports true; closing or cancelling the
            // dialog gives null, which both callers treat as a cancel. The title falls back to the
            // raw key name, and the prompt falls back to fixed English text.
            string prompt = Translate.String(translationKey) ?? "Enter PIN (4-12 characters):";
            PinInputDialog dialog = new PinInputDialog(
                Translate.String(titleKey) ?? titleKey,
                prompt,
                requireConfirmation);
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                return dialog.PIN;
            }
            return null;
        }

        /// <summary>
        /// Cancel and Close both hand this view model to Show.Close, so cancelling needs no extra
        /// steps.
        /// </summary>
        public override void Cancel()
        {
            Close();
        }

        public override void Close()
        {
            Show.Close(this);
        }


    }
}
