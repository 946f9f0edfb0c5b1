/*
 * Backs up the current 32-byte master key to a PIN-protected recovery file, and restores it from
 * one. It drives the PIN and file dialogs and reports progress through bindable status properties.
 * The Mode property picks which sections the view shows, and its setter re-raises change notices
 * for the visibility flags and texts derived from it. CreateRecoveryKey checks the key, asks for a
 * confirmed PIN and then a save path, exports the key and hands it to RecoveryKeyManager before
 * flagging the backup in App.Options. RestoreRecoveryKey asks for the file and then the PIN,
 * stores the recovered key in the credential store, resets SecureConfigurationManager and closes
 * the dialog with true.
 */
using ObnoTec.Framework;
using ObnoTec.Localization;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// ViewModel for managing Recovery Key operations.
    /// Handles creation, restoration, and storage of recovery keys.
    /// </summary>
    public class RecoveryKeyViewModel : WindowViewModel<bool>
    {
        /// <summary>
        /// These backing fields are raised through NotifyChange, and each setter compares first so
        /// that an unchanged value sends no notice to the view.
        /// </summary>
        private string _statusMessage;
        /// <summary>
        /// Is true from the start of CreateRecoveryKey or RestoreRecoveryKey until their finally
        /// blocks run, and that covers every early return.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Is captured once in the constructor from SecureConfigurationManager.IsInitialized and is
        /// not refreshed anywhere in this class.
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

        public RecoveryKeyMode Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    // Also notify the UI about the visibility helpers and titles
                    NotifyChange(() => Mode);
                    // IsBackupVisible, IsRestoreVisible, IsHeaderVisible, DialogTitle and
                    // DialogInfo are computed from Mode and have no field of their own, so without
                    // these calls the view would keep showing the old sections and texts.
                    NotifyChange(() => IsBackupVisible);
                    NotifyChange(() => IsRestoreVisible);
                    NotifyChange(() => IsHeaderVisible);
                    NotifyChange(() => DialogTitle);
                    NotifyChange(() => DialogInfo);
                }
            }
        }

        /// <summary>
        /// Full turns on both backup and restore; for example, RestoreOnly gives backup false,
        /// restore true and header false, while BackupOnly gives true, false and true.
        /// </summary>
        public bool IsBackupVisible => Mode == RecoveryKeyMode.BackupOnly || Mode == RecoveryKeyMode.Full;
        public bool IsRestoreVisible => Mode == RecoveryKeyMode.RestoreOnly || Mode == RecoveryKeyMode.Full;
        public bool IsHeaderVisible => Mode != RecoveryKeyMode.RestoreOnly;

        public string DialogTitle
        {
            get
            {
                // Each translated text falls back to the English literal when Translate.String
                // returns null, and any mode other than the two named ones, Full included, takes
                // the general text.
                return Mode switch
                {
                    RecoveryKeyMode.BackupOnly => Translate.String("BackupMasterKey") ?? "Backup Master Key",
                    RecoveryKeyMode.RestoreOnly => Translate.String("RestoreMasterKey") ?? "Restore Master Key",
                    _ => Translate.String("MasterKeyRecovery") ?? "Master Key Recovery"
                };
            }
        }

        public string DialogInfo
        {
            get
            {
                return Mode switch
                {
                    RecoveryKeyMode.BackupOnly => Translate.String("BackupMasterKeyInfo") ?? 
                        "Create a secure backup of your Master Key. This backup can be used to restore database access in case of emergency.",
                    RecoveryKeyMode.RestoreOnly => Translate.String("RestoreMasterKeyInfo") ?? 
                        "Restore your Master Key from a previously created backup file.",
                    _ => Translate.String("RecoveryKeyInfo") ?? 
                        "Manage your Master Key recovery backup. This is essential for accessing your database in case of emergency."
                };
            }
        }

        /// <summary>
        /// Defaults to BackupOnly, so a dialog whose Mode is never set shows only the header and
        /// the backup section.
        /// </summary>
        private RecoveryKeyMode _mode = RecoveryKeyMode.BackupOnly;

        /// <summary>
        /// Sets the status text once from the key state at construction; no dialog is shown here.
        /// </summary>
        public RecoveryKeyViewModel() : base()
        {
            // Check if Master Key is initialized
            HasValidMasterKey = SecureConfigurationManager.IsInitialized();

            if (HasValidMasterKey)
            {
                StatusMessage = Translate.String("RecoveryKeyReady") ?? "Recovery key system is ready.";
            }
            else
            {
                StatusMessage = Translate.String("MasterKeyNotInitialized") ?? 
                    "Master Key is not initialized. Initialize the application first.";
            }
        }

        /// <summary>
        /// Creates a recovery key from the current master key.
        /// Saves encrypted recovery key to a user-selected file.
        /// </summary>
        public void CreateRecoveryKey()
        {
            // Stops before any prompt when the key was missing at construction, so the user is
            // never asked for a PIN that could not be used.
            if (!HasValidMasterKey)
            {
                Show.Warning("MasterKeyNotInitialized");
                return;
            }

            try
            {
                // Is set inside the try so that the finally block clears it on every exit,
                // including the early returns for cancellation.
                IsLoading = true;
                StatusMessage = Translate.String("CreatingRecoveryKey") ?? "Creating recovery key...";

                // Prompt user for PIN
                string pin = PromptForPIN("EnterPINForRecoveryKey", "CreateRecoveryKeyTitle", requireConfirmation: true);
                // Null means the PIN dialog was not confirmed, as returned by PromptForPIN.
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }
                pin = pin.Trim(); // Ensure no leading/trailing whitespace

                // A PIN of only spaces trims to empty and counts as a cancel; for example, "  1234
                // " is used as "1234", and the restore path trims the same way so the two match.
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                // Generate filename suggestion
                string dateStamp = DateTime.Now.ToString("yyyy-MM-dd");
                // The name gets the local date in year-month-day form, and the dialog is given
                // .ntrk as the default extension.
                string suggestedFilename = $"RecoveryKey_{dateStamp}";

                // Open save file dialog for user to select location
                string filePath = Show.SaveFileDialog(suggestedFilename, ".ntrk", "Recovery Key Files (*.ntrk)|*.ntrk|All Files (*.*)|*.*");
                if (string.IsNullOrEmpty(filePath))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                // Get the current master key without regenerating
                if (!SecureConfigurationManager.IsInitialized())
                {
                    Show.Warning("MasterKeyNotInitialized");
                    return;
                }

                // The live IsInitialized check just above repeats the constructor's test at the
                // moment of export, because the stored flag may no longer match by the time both
                // dialogs have closed.
                if (!SecureConfigurationManager.TryExportMasterKeyForBackup(out byte[] masterKey))
                {
                    StatusMessage = Translate.String("MasterKeyNotFound") ?? "Master Key not found.";
                    Show.Warning("MasterKeyNotFound");
                    return;
                }

                // Ensure master key has correct length before wrapping
                if (masterKey.Length != 32)
                {
                    // A key of any other length, such as 16 bytes, stops here with a warning, and
                    // no file is written and no option is changed.
                    StatusMessage = Translate.String("MasterKeyMustBe32Bytes") ?? "Master Key must be 32 bytes";
                    Show.Warning("MasterKeyMustBe32Bytes");
                    return;
                }

                // Create and save recovery key
                RecoveryKeyManager.CreateRecoveryKey(masterKey, pin, filePath);

                // Mark as backup created in options
                App.Options.MasterKeyBackedUp = true;
                // Is reached only after RecoveryKeyManager.CreateRecoveryKey returned without
                // throwing, so a failed write leaves the backed-up flag unchanged.
                App.Options.Save();

                // If the translated text has no {0} placeholder, string.Format leaves the path out
                // of the status text.
                StatusMessage = string.Format(Translate.String("RecoveryKeyCreatedSuccessfully") ?? 
                    "Recovery key created successfully at: {0}", filePath);
                Show.Notice("RecoveryKeyCreatedSuccessfully", filePath);
            }
            catch (ArgumentException aex)
            {
                // ArgumentException is caught before the general handler so that its message is
                // shown on its own, without the generic failure prefix.
                StatusMessage = $"Error: {aex.Message}";
                Show.Warning(aex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, from the export, the file write or the options save, keeps
                // the dialog open and shows the translated prefix with the raw exception message.
                var errorMsg = Translate.String("ErrorFailedToCreateRecoveryKey") ?? "Failed to create recovery key";
                StatusMessage = $"Error: {errorMsg}";
                Show.Warning($"{errorMsg}: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Restores a master key from a recovery key file.
        /// </summary>
        public void RestoreRecoveryKey()
        {
            try
            {
                IsLoading = true;
                StatusMessage = Translate.String("RestoringRecoveryKey") ?? "Restoring recovery key...";

                // Open file dialog
                string filePath = Show.OpenFileDialog(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "Recovery Key Files (*.ntrk)|*.ntrk|All Files (*.*)|*.*");

                // Restore asks for the file before the PIN, the reverse of backup, and it does not
                // check HasValidMasterKey, so it runs even when no key is initialized.
                if (string.IsNullOrEmpty(filePath))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                // Prompt user for PIN
                string pin = PromptForPIN("EnterPINForRecoveryRestore", "RestoreRecoveryKeyTitle", requireConfirmation: false);
                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }
                // Is trimmed the same way as at creation, so a PIN typed with stray spaces still
                // matches the one used to write the file.
                pin = pin.Trim(); // Ensure no leading/trailing whitespace

                if (string.IsNullOrEmpty(pin))
                {
                    StatusMessage = Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                // Recover master key
                byte[] recoveredMasterKey = RecoveryKeyManager.RecoverMasterKey(filePath, pin);

                // Restore the recovered master key
                WindowsCredentialManager.StoreMasterKey(recoveredMasterKey);

                // Reset all runtime state so the master key is re-read fresh from the Credential Manager
                SecureConfigurationManager.Reset();

                // Is reached only if recovery, storage and reset all returned; Close(true) then
                // ends the dialog with a true result, while any exception leaves it open for
                // another try.
                StatusMessage = Translate.String("RecoveryKeyRestoredSuccessfully") ?? 
                    "Master Key restored successfully from recovery file.";
                Show.Notice("RecoveryKeyRestoredSuccessfully");

                // Close the dialog with success
                Close(true);
            }
            catch (CryptographicException)
            {
                // A CryptographicException from recovery is reported as a wrong PIN or a damaged
                // file, since this handler cannot tell the two apart.
                StatusMessage = Translate.String("InvalidPINOrCorruptedFile") ?? 
                    "Invalid PIN or corrupted recovery file.";
                Show.Warning("InvalidPINOrCorruptedFile");
            }
            catch (FileNotFoundException)
            {
                // Is caught before the general handler, which would otherwise take it; the file
                // can be removed between being picked and being read.
                StatusMessage = Translate.String("RecoveryFileNotFound") ?? "Recovery file not found.";
                Show.Warning("RecoveryFileNotFound");
            }
            catch (Exception ex)
            {
                var errorMsg = Translate.String("ErrorFailedToRestoreRecoveryKey") ?? 
                    "Failed to restore recovery key";
                StatusMessage = $"Error: {errorMsg}";
                Show.Warning($"{errorMsg}: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Prompts user for PIN input using a custom dialog.
        /// </summary>
        /// <param name="translationKey">Translation key for the PIN label</param>
        /// <param name="titleKey">Translation key for the dialog title</param>
        /// <param name="requireConfirmation">Whether to require confirmation PIN</param>
        /// <returns>Entered PIN or null if cancelled</returns>
        private string PromptForPIN(string translationKey, string titleKey, bool requireConfirmation = false)
        {
            // Uses this fallback label when the translation is missing, and the title falls back
            // to the raw key text itself.
            var message = Translate.String(translationKey) ?? "Enter PIN (4-12 characters):";
            var title = Translate.String(titleKey) ?? titleKey;

            var dialog = new Views.PinInputDialog(title, message, requireConfirmation);
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // ShowDialog returns a nullable bool, so both false and null yield null here, and
            // callers treat that as a cancellation.
            if (dialog.ShowDialog() == true)
            {
                return dialog.PIN;
            }

            return null;
        }

        public override void Cancel()
        {
            // Cancel and Close both go through Show.Close(this) without a result, unlike the
            // Close(true) call on a successful restore.
            Close();
        }

        public override void Close()
        {
            Show.Close(this);
        }
    }
}
