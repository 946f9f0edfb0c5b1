/*
 * Runs a four-step database migration from a dialog and reports each step to bindable properties.
 * StartMigration sets the busy flags, then hands ExecuteMigration to a worker thread. That method
 * runs the steps in order: close the current database, re-encrypt the file, reopen and check it,
 * then reset the default admin. UpdateStep posts each step's status and message to the UI thread.
 * Any exception ends the run through HandleMigrationError, which also runs on the UI thread. The
 * dialog's bool result and whether it may close both come from the same flags.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ObnoTec.Converters;
using ObnoTec.Data;
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Localization;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
    public class DatabaseMigrationViewModel : WindowViewModel<bool>
    {
        /// <summary>
        /// The flags below drive every derived visibility property further down; their setters
        /// raise change notices for each derived property that reads them.
        /// </summary>
        private bool _isMigrating;
        private bool _isMigrationComplete;
        private bool _hasMigrationFailed;
        private string _statusMessage;
        private string _errorMessage;

        private MigrationStepStatus _step1Status;
        private MigrationStepStatus _step2Status;
        private MigrationStepStatus _step3Status;
        private MigrationStepStatus _step4Status;

        /// <summary>
        /// Stays null unless the migrator's log callback reports a backup, so IsBackupInfoVisible
        /// is false by default.
        /// </summary>
        private string _backupPath;

        public bool IsMigrating
        {
            get => _isMigrating;
            private set
            {
                if (_isMigrating != value)
                {
                    _isMigrating = value;
                    NotifyChange(() => IsMigrating);
                    // CanStartMigration, IsCloseEnabled and IsProgressVisible read IsMigrating, so
                    // they are re-notified here.
                    NotifyChange(() => CanStartMigration);
                    NotifyChange(() => IsCloseEnabled);
                    NotifyChange(() => IsProgressVisible);
                }
            }
        }

        public bool IsMigrationComplete
        {
            get => _isMigrationComplete;
            private set
            {
                if (_isMigrationComplete != value)
                {
                    _isMigrationComplete = value;
                    NotifyChange(() => IsMigrationComplete);
                    NotifyChange(() => IsStartMigrationVisible);
                    NotifyChange(() => IsCloseVisible);
                    NotifyChange(() => CanStartMigration);
                }
            }
        }

        public bool HasMigrationFailed
        {
            get => _hasMigrationFailed;
            private set
            {
                if (_hasMigrationFailed != value)
                {
                    _hasMigrationFailed = value;
                    NotifyChange(() => HasMigrationFailed);
                    NotifyChange(() => IsErrorVisible);
                    NotifyChange(() => IsStartMigrationVisible);
                    NotifyChange(() => IsCloseVisible);
                    // IsCloseVisible and IsCloseEnabled read this flag, so the close button is
                    // re-evaluated when a failure is recorded.
                    NotifyChange(() => IsCloseEnabled);
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    NotifyChange(() => StatusMessage);
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    NotifyChange(() => ErrorMessage);
                    // IsErrorVisible needs both a failure flag and a non-empty message, so both
                    // setters notify it.
                    NotifyChange(() => IsErrorVisible);
                }
            }
        }

        public string BackupPath
        {
            get => _backupPath;
            private set
            {
                if (_backupPath != value)
                {
                    _backupPath = value;
                    NotifyChange(() => BackupPath);
                    NotifyChange(() => IsBackupInfoVisible);
                }
            }
        }

        public MigrationStepStatus Step1Status
        {
            get => _step1Status;
            private set
            {
                // Unlike the setters above, the step setters notify even when the value is
                // unchanged.
                _step1Status = value;
                NotifyChange(() => Step1Status);
            }
        }

        public MigrationStepStatus Step2Status
        {
            get => _step2Status;
            private set
            {
                _step2Status = value;
                NotifyChange(() => Step2Status);
            }
        }

        public MigrationStepStatus Step3Status
        {
            get => _step3Status;
            private set
            {
                _step3Status = value;
                NotifyChange(() => Step3Status);
            }
        }

        public MigrationStepStatus Step4Status
        {
            get => _step4Status;
            private set
            {
                _step4Status = value;
                NotifyChange(() => Step4Status);
            }
        }

        /// <summary>
        /// After a failure, IsMigrating and IsMigrationComplete are both false, so a new run can
        /// start; StartMigration then clears the failure state.
        /// </summary>
        public bool CanStartMigration => !IsMigrating && !IsMigrationComplete;
        public bool IsStartMigrationVisible => !IsMigrationComplete && !HasMigrationFailed;
        public bool IsCloseVisible => IsMigrationComplete || HasMigrationFailed;
        public bool IsCloseEnabled => !IsMigrating;
        public bool IsProgressVisible => IsMigrating;
        public bool IsErrorVisible => HasMigrationFailed && !string.IsNullOrEmpty(ErrorMessage);
        public bool IsBackupInfoVisible => !string.IsNullOrEmpty(BackupPath);

        public DatabaseMigrationViewModel()
        {
            // Initialize status
            StatusMessage = Translate.String("MigrationReadyToStart", "Click \"Start Migration\" to begin. The process may take several minutes.");
        }

        /// <summary>
        /// Returns at the first await because it is async void, so callers cannot observe
        /// completion or errors; progress is reported only through the bound properties.
        /// </summary>
        public async void StartMigration()
        {
            // Guards against a second run while one is active or after success; a failed run does
            // not block a retry.
            if (IsMigrating || IsMigrationComplete)
                return;

            // These flags are set before the worker starts, on the caller's thread, so the
            // progress UI shows immediately.
            IsMigrating = true;
            HasMigrationFailed = false;
            ErrorMessage = null;

            // Reset all steps
            ResetSteps();

            try
            {
                // ExecuteMigration does blocking file and database work, so it runs on the thread
                // pool to keep the dialog responsive.
                await Task.Run(() =>
                {
                    ExecuteMigration();
                });
            }
            catch (Exception ex)
            {
                // ExecuteMigration already catches and reports its own errors, so this path only
                // sees exceptions that escape it.
                Execute.OnUIThread(() =>
                {
                    HandleMigrationError(ex);
                });
            }
        }

        public void CloseDialog()
        {
            if (!IsMigrating)
            {
                // Ignored while a run is active, matching CanClose.
                Close();
            }
        }

        /// <summary>
        /// Every step is reported as InProgress before its work and Completed after it. An
        /// exception therefore leaves exactly one step InProgress, and HandleMigrationError turns
        /// that step into Failed.
        /// </summary>
        private void ExecuteMigration()
        {
            try
            {
                // Step 1: Prepare database for migration
                UpdateStep(1, MigrationStepStatus.InProgress, "MigrationStep1InProgress", "Preparing database for migration...");
                // The cast throws if the current instance is not an SQLiteDatabase, which fails
                // step 1. Database.Instance still refers to the disposed object until step 3
                // replaces it.
                var database = (SQLiteDatabase)Database.Instance;
                database.Dispose();
                UpdateStep(1, MigrationStepStatus.Completed, "MigrationStep1Completed", "Database prepared successfully.");

                // Step 2: Migrate encryption format
                UpdateStep(2, MigrationStepStatus.InProgress, "MigrationStep2InProgress", "Migrating encryption format (this may take a while)...");
                // The returned key, not DatabaseHelper.DatabasePassword directly, is what step 3
                // opens the database with.
                var newPassword = MigrateEncryption();
                UpdateStep(2, MigrationStepStatus.Completed, "MigrationStep2Completed", "Encryption migration completed.");

                // Step 3: Open and verify database
                UpdateStep(3, MigrationStepStatus.InProgress, "MigrationStep3InProgress", "Verifying database integrity...");
                OpenAndVerifyDatabase(newPassword);
                UpdateStep(3, MigrationStepStatus.Completed, "MigrationStep3Completed", "Database integrity verified.");

                // Step 4: Update admin password
                UpdateStep(4, MigrationStepStatus.InProgress, "MigrationStep4InProgress", "Updating security credentials...");
                MigrateAdminPassword();
                UpdateStep(4, MigrationStepStatus.Completed, "MigrationStep4Completed", "Security credentials updated.");

                // All steps completed successfully
                Execute.OnUIThread(() =>
                {
                    // Success is posted to the UI thread because this method runs on a worker
                    // thread.
                    IsMigrating = false;
                    IsMigrationComplete = true;
                    StatusMessage = Translate.String("MigrationSuccess", "Database migration completed successfully! You can now close this window.");
                });
            }
            catch (Exception ex)
            {
                Execute.OnUIThread(() =>
                {
                    HandleMigrationError(ex);
                });
            }
        }

        /// <summary>
        /// Tries each legacy candidate in order until DatabaseMigrator.Migrate returns without
        /// throwing. Example: with three candidates where the first throws and the second succeeds,
        /// the log shows variant 1 failing and variant 2 succeeding, and the third is never tried.
        /// </summary>
        private string MigrateEncryption()
        {
            // Try all available legacy password candidates with the DatabaseMigrator
            var passwordCandidates = DatabaseHelper.GetLegacyPasswordCandidates();
            var newPassword = DatabaseHelper.DatabasePassword;
            // Stays null if the candidate list is empty, if every attempt throws, or if the
            // migrator returns null; all three cases reach the exception below.
            string migratedEncryptionKey = null;
            var attemptCount = 0;

            foreach (var oldPassword in passwordCandidates)
            {
                attemptCount++;
                try
                {
                    App.Log($"DatabaseMigrator: Attempting migration (variant {attemptCount})");

                    migratedEncryptionKey = DatabaseMigrator.Migrate(
                        App.DatabaseFile,
                        oldPassword,
                        newPassword,
                        msg =>
                        {
                            // Every migrator message is logged. The callback may run off the UI
                            // thread, which is why the backup path is marshalled before it is
                            // assigned.
                            App.Log($"DatabaseMigrator: {msg}");
                            // Track backup path for user notification
                            if (msg.Contains("Backup of old database:"))
                            {
                                // For a message "Backup of old database: C:\db.bak", removing the
                                // prefix and trimming leaves "C:\db.bak". Replace removes every
                                // occurrence of the prefix, not only the leading one.
                                var backup = msg.Replace("Backup of old database:", "").Trim();
                                Execute.OnUIThread(() =>
                                {
                                    BackupPath = backup;
                                });
                            }
                        });

                    App.Log("DatabaseMigrator: Migration successful");
                    break;
                }
                catch (Exception ex)
                {
                    App.Log($"DatabaseMigrator: Migration attempt {attemptCount} failed: {ex.Message}");
                    // A failed candidate is logged with only its attempt number and message, and
                    // the loop moves on to the next one.
                    continue;
                }
            }

            if (migratedEncryptionKey == null)
            {
                // Thrown after all candidates are exhausted. It fails step 2 through
                // ExecuteMigration's catch, and its message becomes ErrorMessage.
                throw new InvalidOperationException(
                    Translate.String(
                        "MigrationErrorUnableToMigrate",
                        "Unable to migrate database. The database file may be corrupted or encrypted with an unknown password."));
            }

            return migratedEncryptionKey;
        }

        private void OpenAndVerifyDatabase(string newPassword)
        {
            try
            {
                App.Log($"Database passwords derived from Master Key after migration");
            }
            catch (Exception)
            {
            }

            // Open the migrated database
            Database.Instance = new Database(App.DatabaseFile, newPassword);
            // The new instance is published before the checks run, so if the version or integrity
            // check throws, Database.Instance still points at the opened migrated database while
            // step 3 shows as failed.
            DatabaseHelper.CheckDatabaseVersion(Database.Instance);
            Database.Instance.CheckDatabaseIntegrity();
        }

        /// <summary>
        /// Catches every error inside itself, so step 4 is always reported Completed even when the
        /// admin could not be updated or created.
        /// </summary>
        private void MigrateAdminPassword()
        {
            try
            {
                var userRepostory = Repository.Get<IUserRepository>();
                // Looked up through the database opened in step 3, so this must run after
                // OpenAndVerifyDatabase.
                User adminUser = userRepostory.GetByLogin(DatabaseHelper.DefaultAdminName);

                // Update password hash using current Master Key-derived password
                string defaultPassword = SecureConfigurationManager.DefaultAdminPassword;
                if (adminUser != null)
                {
                    // Replaces the stored hash with a PBKDF2 hash of the configured default
                    // password, and nulls the legacy Password field so only the new hash remains.
                    adminUser.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(defaultPassword);
                    adminUser.Password = null; // Clear legacy password
                    // Update and Add both go through the same repository instance fetched above.
                    userRepostory.Update(adminUser);
                    App.Log("Admin password migrated to Master Key-derived password");
                }
                else
                {
                    // No admin user exists - create one
                    userRepostory.Add(new User
                    {
                        Login = DatabaseHelper.DefaultAdminName,
                        PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(defaultPassword),
                        Name = DatabaseHelper.DefaultAdminName,
                        IdNumber = "0"
                    });
                    // A missing admin is created with the default name as both login and display
                    // name, and IdNumber "0".
                    App.Log("Admin user created during migration with password derived from Master Key");
                }
            }
            catch (Exception adminEx)
            {
                App.Log($"Warning: Failed to migrate Admin password: {adminEx.Message}");
                // Continue - this is not fatal
            }
        }

        /// <summary>
        /// Maps step numbers 1 to 4 onto their status properties. Any other number changes no
        /// status but still updates the message. Everything runs inside OnUIThread because callers
        /// are on the worker thread.
        /// </summary>
        private void UpdateStep(int step, MigrationStepStatus status, string messageKey, string defaultMessage)
        {
            Execute.OnUIThread(() =>
            {
                switch (step)
                {
                    case 1:
                        Step1Status = status;
                        break;
                    case 2:
                        Step2Status = status;
                        break;
                    case 3:
                        Step3Status = status;
                        break;
                    case 4:
                        Step4Status = status;
                        break;
                }

                // The localized text comes from messageKey, with defaultMessage used as the
                // fallback text.
                StatusMessage = Translate.String(messageKey, defaultMessage);
            });
        }

        /// <summary>
        /// Runs on the caller's thread before the worker starts, so a retry after a failure begins
        /// with all four steps Pending.
        /// </summary>
        private void ResetSteps()
        {
            Step1Status = MigrationStepStatus.Pending;
            Step2Status = MigrationStepStatus.Pending;
            Step3Status = MigrationStepStatus.Pending;
            Step4Status = MigrationStepStatus.Pending;
        }

        /// <summary>
        /// Must run on the UI thread, since it sets bound properties.
        /// </summary>
        private void HandleMigrationError(Exception ex)
        {
            IsMigrating = false;
            HasMigrationFailed = true;

            // Show error message
            ErrorMessage = ex.Message;
            // The translated status text points the user to the raw exception message shown in the
            // error area.
            StatusMessage = Translate.String("MigrationFailed", "Migration failed. See error details below.");

            // Mark current step as failed
            if (Step1Status == MigrationStepStatus.InProgress) Step1Status = MigrationStepStatus.Failed;
            if (Step2Status == MigrationStepStatus.InProgress) Step2Status = MigrationStepStatus.Failed;
            if (Step3Status == MigrationStepStatus.InProgress) Step3Status = MigrationStepStatus.Failed;
            if (Step4Status == MigrationStepStatus.InProgress) Step4Status = MigrationStepStatus.Failed;

            App.Log($"Migration error: {ex.Message}");
        }

        public override void Deactivate()
        {
            // The dialog result is true whenever the last run did not fail, including when the
            // window closes without a migration ever being started.
            Result = !HasMigrationFailed;
        }

        public override bool CanClose()
        {
            // Stops the window from closing mid-run, when the database may be disposed or partly
            // migrated.
            return !IsMigrating;
        }
    }
}
