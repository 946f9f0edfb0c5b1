using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Repositories;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using ObnoTec.Localization;
using ObnoTec.Helpers.DatabaseEncryptionAnalyzer;
using ObnoTec.Helpers;

namespace WelteTix.ViewModels
{
    public class MainViewModel : WindowViewModel
    {
        /// <summary>
        /// True while the in-process server runs or, with the service installed, while the service
        /// was last seen running.
        /// </summary>
        private bool _isStarted;
        /// <summary>
        /// Set only after a service install or uninstall succeeds, so the closing window skips the
        /// exit confirmation.
        /// </summary>
        private bool _forceClose;
        private bool _isDatabaseMigrationInProgress;
        /// <summary>
        /// Null until a migration succeeds, then false; while it is null, IsMigrationNeeded
        /// re-analyses the database file on every read.
        /// </summary>
        private bool? _migrationNeededCached;
        /// <summary>
        /// Created in the constructor and used only while no service is installed; with the service
        /// installed, starting and stopping go to the service instead.
        /// </summary>
        private Server server;
        private Language _language;

        /// <summary>
        /// Kept in step with the server's connect and disconnect events wired in CreateServer.
        /// </summary>
        public ObservableCollection<Client> Clients { get; private set; }

        public string Title { get { return string.Format("{0} {1}", FrameworkApplication.Title, FrameworkApplication.FullVersion); } }

        public Language Language
        {
            get { return this._language; }
            set
            {
                if (this._language != value)
                {
                    this._language = value;
                    NotifyChange(() => this.Language);

                    if (value != null)
                    {
                        // Writes the language id straight into the shared App.Config, which App
                        // saves on exit; setting null changes only the property.
                        App.Config.Language = value.Id;
                    }
                }
            }
        }

        public bool IsStarted
        {
            get { return this._isStarted; }
            set
            {
                if (this._isStarted != value)
                {
                    // The derived properties below are plain getters, so each one that depends on
                    // IsStarted is raised here, and a new dependent property needs a line added.
                    // The service properties among them each run an sc query when the view
                    // re-reads them.
                    this._isStarted = value;
                    NotifyChange(() => this.IsStarted);
                    NotifyChange(() => this.IsStopped);
                    NotifyChange(() => this.IsStartedStatusVisible);
                    NotifyChange(() => this.IsStoppedStatusVisible);
                    NotifyChange(() => this.CanStart);
                    NotifyChange(() => this.CanStop);
                    NotifyChange(() => this.CanExit);
                    NotifyChange(() => this.CanBackupData);
                    NotifyChange(() => this.CanRestore);
                    NotifyChange(() => this.CanMigrateDatabase);
                    NotifyChange(() => this.CanSetAutoStart);
                    NotifyChange(() => this.CanInstallService);
                    NotifyChange(() => this.CanUninstallService);
                    NotifyChange(() => this.IsServiceInstalled);
                    NotifyChange(() => this.IsServiceNotInstalled);
                    NotifyChange(() => this.IsServiceStarted);
                    NotifyChange(() => this.IsServiceNotStarted);
                }
            }
        }

        public bool IsStopped { get { return !IsStarted; } }

        public int PortNumber
        {
            // There is no field: the value lives in App.Config. Start uses it on the next
            // in-process start, while the service sees it only after the window saves the Config
            // on exit and the service starts again.
            get { return App.Config.PortNumber; }
            set
            {
                if (App.Config.PortNumber != value)
                {
                    App.Config.PortNumber = value;
                    NotifyChange(() => this.PortNumber);
                }
            }
        }

        public bool AutoStart
        {
            get
            {
                // With the service installed, the answer comes from its Windows start mode: "auto"
                // gives true and "demand" gives false. Otherwise it is the inverse of
                // Config.DisableAutoStart, which Activate uses to decide whether to start the
                // in-process server.
                if (IsServiceInstalled)
                {
                    var startMode = Helpers.WindowsServiceHelpers.GetServiceStartMode(
                        errorMessage => Show.Error("ServiceStartModeQueryFailed: {0}", errorMessage)
                    );
                    return startMode.Equals("auto", StringComparison.OrdinalIgnoreCase);
                }
                else
                    return !App.Config.DisableAutoStart;
            }
            set
            {
                if (IsServiceInstalled)
                {
                    var currentStartMode = Helpers.WindowsServiceHelpers.GetServiceStartMode(
                        errorMessage => Show.Error("ServiceStartModeQueryFailed: {0}", errorMessage)
                    );
                    bool currentAutoStart = currentStartMode.Equals("auto", StringComparison.OrdinalIgnoreCase);
                    // Only a real change touches the service: true maps to "auto", false to
                    // "demand".
                    if (currentAutoStart != value)
                    {
                        UpdateServiceStartMode(value ? "auto" : "demand");
                        NotifyChange(() => this.AutoStart);
                    }
                }
                else
                {
                    // The Config stores the negation: setting true writes DisableAutoStart =
                    // false, and the write happens only when that flag would change.
                    if (App.Config.DisableAutoStart != !value)
                    {
                        App.Config.DisableAutoStart = !value;
                        NotifyChange(() => this.AutoStart);
                    }
                }
            }
        }

        public bool IsServiceInstalled
        {
            get
            {
                try
                {
                    string serviceName = App.ServiceName;
                    // Runs "cmd /c sc query WelteTix" (the AssemblyServiceName value) and waits
                    // for it to exit, so every read of this property starts a process and blocks.
                    string arguments = $"sc query {serviceName}";
                    var psi = new ProcessStartInfo("cmd.exe", $"/c {arguments}");
                    psi.RedirectStandardOutput = true;
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    using (var process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        string output = process.StandardOutput.ReadToEnd();
                        // The service counts as installed only if sc prints "SERVICE_NAME: "
                        // followed by the name; any exception while starting or reading the
                        // process yields false.
                        return output.Contains("SERVICE_NAME: " + serviceName);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsServiceNotInstalled => !IsServiceInstalled;

        public bool IsServiceStarted
        {
            get
            {
                try
                {
                    string serviceName = App.ServiceName;
                    string arguments = $"sc query {serviceName}";
                    var psi = new ProcessStartInfo("cmd.exe", $"/c {arguments}");
                    psi.RedirectStandardOutput = true;
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    using (var process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        string output = process.StandardOutput.ReadToEnd();
                        // Any occurrence of "RUNNING" in the sc output counts as started; a failed
                        // query yields false.
                        return output.Contains("RUNNING");
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsServiceNotStarted => !IsServiceStarted;

        /// <summary>
        /// Start, exit, backup and restore are offered only while stopped, and stop only while
        /// started, all following IsStarted.
        /// </summary>
        public bool CanStart { get { return !IsStarted; } }

        public bool CanStop { get { return IsStarted; } }

        public bool CanExit { get { return !IsStarted; } }

        public bool CanBackupData { get { return !IsStarted; } }

        public bool CanRestore { get { return !IsStarted; } }

        public bool IsDatabaseMigrationInProgress
        {
            get { return _isDatabaseMigrationInProgress; }
            private set
            {
                if (_isDatabaseMigrationInProgress != value)
                {
                    // The visibility properties and CanMigrateDatabase read this flag, so they are
                    // raised along with it.
                    _isDatabaseMigrationInProgress = value;
                    NotifyChange(() => this.IsDatabaseMigrationInProgress);
                    NotifyChange(() => this.IsMigrationStatusVisible);
                    NotifyChange(() => this.IsStartedStatusVisible);
                    NotifyChange(() => this.IsStoppedStatusVisible);
                    NotifyChange(() => this.CanMigrateDatabase);
                }
            }
        }

        public bool IsMigrationStatusVisible { get { return IsDatabaseMigrationInProgress; } }

        /// <summary>
        /// The started and stopped status texts are hidden while migrating, leaving only the
        /// migration status visible.
        /// </summary>
        public bool IsStartedStatusVisible { get { return IsStarted && !IsDatabaseMigrationInProgress; } }

        public bool IsStoppedStatusVisible { get { return IsStopped && !IsDatabaseMigrationInProgress; } }

        public bool CanMigrateDatabase { get { return !IsStarted && IsMigrationNeeded && !IsDatabaseMigrationInProgress; } }

        public bool IsMigrationNeeded
        {
            get
            {
                // After a successful migration, the cached false is returned without touching the
                // file.
                if (_migrationNeededCached.HasValue)
                    return _migrationNeededCached.Value;
                try
                {
                    if (!System.IO.File.Exists(App.DatabaseFile))
                        return false;
                    // The file is analysed with the legacy password. RC4Legacy encryption or a
                    // Corrupted status both mean a migration is needed; no file, any other result
                    // or an exception mean none is.
                    var info = DatabaseEncryptionAnalyzer.AnalyzeDatabase(App.DatabaseFile, SecureConfigurationManager.LEGACY_DATABASE_PASSWORD);
                    if (info.EncryptionType == EncryptionType.RC4Legacy)
                        return true;
                    if (info.Status == DatabaseStatus.Corrupted)
                        return true; 
                    return false;
                }
                catch (Exception) { return false; }
            }
        }

        public bool CanSetAutoStart { get { return !IsStarted; } }
        public bool CanInstallService { get { return !IsServiceInstalled; } }
        public bool CanUninstallService { get { return IsServiceInstalled; } }

        public MainViewModel()
        {
            // App has already applied the saved language before this window is created; assigning
            // it here also writes its id back into App.Config.
            Language = LanguageHelper.GetCurrentLanguage();
            // Clients must exist before CreateServer runs, because CreateServer clears it.
            this.Clients = new ObservableCollection<Client>();
            CreateServer();
        }

        public override void Activate()
        {
            // Without the service, the window runs its own server if auto-start is on. With the
            // service installed, it only refreshes the machine master key store and copies the
            // service's running state into IsStarted.
            if (!IsServiceInstalled)
            {     

                if (AutoStart)
                {
                    Start();
                }
            }
            else
            {
                EnsureInstalledServiceMasterKeyStore();

                IsStarted = IsServiceStarted;
            }
        }

        public override bool CanClose()
        {
            // IsRestarting covers the restart after a master key restore; the install and
            // uninstall paths set _forceClose.
            if (_forceClose || FrameworkApplication.IsRestarting)
            {
                return true;
            }
            else
            {
                var confirmed = Show.Confirmation("ConfirmExit");
                return confirmed;
            }
        }

        public void Start()
        {
            if (IsServiceInstalled)
            {
                // An already started service is left alone; a stopped one is started, and
                // IsStarted turns true only in the success callback.
                if (!IsStarted)
                {   
                    StartService();
                }
            }
            else
            {
                try
                {
                    // IsStarted is set only when Start returns without throwing; each failure
                    // below logs the exception and leaves the window stopped.
                    server.Start(App.Config.PortNumber);
                    IsStarted = true;

                    NotifyChange(() => this.PortNumber);
                }
                catch (DatabaseKeyMismatchException ex)
                {
                    FrameworkApplication.CurrentApp.LogException(ex);

                    // A password-related key mismatch offers to restore the master key and
                    // restarts the application once a restore succeeds; any other mismatch is
                    // reported as a corrupted database.
                    if (ex.IsPasswordRelated)
                    {
                        if (Show.Confirmation("DatabaseKeyMismatchRecoverMasterKey", "\n\n" + ex.Message))
                        {
                            var restored = Show.Window(new RecoveryKeyViewModel { Mode = RecoveryKeyMode.RestoreOnly });
                            if (restored)
                            {
                                ProcessHelper.RestartApplication();
                            }
                        }
                    }
                    else
                    {
                        Show.Error("ErrorStartingServerDatabaseCorrupted", ex.Message);
                    }
                }
                catch (SocketException ex)
                {
                    FrameworkApplication.CurrentApp.LogException(ex);

                    // AccessDenied on the listening socket gets a hint to choose another port;
                    // other socket errors get the plain start error.
                    if (ex.SocketErrorCode == SocketError.AccessDenied)
                    {
                        MessageBox.Show(
                            Translate.String("ErrorStartingServer") + System.Environment.NewLine + System.Environment.NewLine + "The selected port may be reserved by Windows. Choose a different port in the server configuration.",
                            Translate.String("Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    else
                    {
                        Show.Error("ErrorStartingServer");
                    }
                }
                catch (Exception ex)
                {
                    FrameworkApplication.CurrentApp.LogException(ex);

                    MessageBox.Show(
                        Translate.String("ErrorStartingServer") + System.Environment.NewLine + System.Environment.NewLine + ex.Message,
                        Translate.String("Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        public void Stop()
        {
            if (IsServiceInstalled)
            {
                // The service is told to stop only when it was last seen running; the in-process
                // server is stopped unconditionally.
                if (IsStarted)
                {
                    StopService();
                }
            }
            else
            {
                server.Stop();
                IsStarted = false;
            }
        }

        public void BackupData()
        {
            // The data folder holds the database file (App.DatabaseFile is inside it), and
            // CanBackupData allows a backup only while stopped; a cancelled dialog returns null
            // and nothing is written.
            var path = Show.SaveFileDialog(BackupHelper.CreateFileName(), ".zip", "ZIP Files|*.zip");

            if (path != null)
            {
                BackupHelper.Backup(path, App.DataPath);
                Show.Notice("BackupComplete");
            }
        }

        public void Restore()
        {
            if (Show.Confirmation("ConfirmRestore"))
            {
                var path = Show.OpenFileDialog(null, "ZIP Files|*.zip");

                if (path != null)
                {
                    // The restore replaces data only after both a confirmation and a file choice;
                    // declining either leaves the data folder untouched.
                    BackupHelper.Restore(path, App.DataPath);
                    Show.Notice("RestoreCompleteServer");
                }
            }
        }

        public void Exit()
        {
            this.Close();
        }

        public void CheckForUpdates()
        {
            Show.Window(new CheckForUpdatesViewModel());
        }

        public void ShowAbout()
        {
            Show.Window(new AboutViewModel());
        }
        public void BackupMasterKey()
        {
            Show.Window(new RecoveryKeyViewModel { Mode = RecoveryKeyMode.BackupOnly });
        }

        public void RestoreMasterKey()
        {
            // A successful key restore restarts the application, and CanClose lets that close
            // through without a confirmation.
            var restored = Show.Window(new RecoveryKeyViewModel { Mode = RecoveryKeyMode.RestoreOnly });
            if (restored)
            {
                ProcessHelper.RestartApplication();
            }
        }

        public void InstallService()
        {
            // On success the window closes without the exit confirmation, after which App saves
            // the Config and shuts down; on failure the window stays open with the error shown.
            Helpers.WindowsServiceHelpers.InstallService(
                onSuccess: () =>
                {
                    Show.Notice("ServiceInstalledSuccessfullyProgramWillClose");
                    _forceClose = true;
                    Close();
                },
                onFailure: errorMessage => Show.Error("ServiceInstallationFailed: {0}", errorMessage)
            );
        }

        public void UninstallService()
        {
            Helpers.WindowsServiceHelpers.UninstallService(
                onSuccess: () =>
                {
                    Show.Notice("ServiceUninstalledSuccessfullyProgramWillClose");
                    _forceClose = true;
                    Close();
                },
                onFailure: errorMessage => Show.Error("ServiceUninstallationFailed: {0}", errorMessage)
            );
        }

        public void StartService()
        {
            Helpers.WindowsServiceHelpers.StartService(
                onSuccess: () => IsStarted = true,
                onFailure: errorMessage => Show.Error("ServiceStartFailed: {0}", errorMessage)
            );
        }

        public void StopService()
        {
            Helpers.WindowsServiceHelpers.StopService(
                onSuccess: () => IsStarted = false,
                onFailure: errorMessage => Show.Error("ServiceStopFailed: {0}", errorMessage)
            );
        }

        public void UpdateServiceStartMode(string startMode)
        {
            // The success callback is empty because AutoStart raises its own change notification
            // after calling this.
            Helpers.WindowsServiceHelpers.UpdateServiceStartMode(
                startMode,
                onSuccess: () => {},
                onFailure: errorMessage => Show.Error("ServiceStartModeUpdateFailed: {0}", errorMessage)
            );
        }

        public async void MigrateOldDatabaseFormat()
        {
            // A second call during a migration returns at once.
            if (IsDatabaseMigrationInProgress)
                return;
            string migrationTitle = Translate.String("DatabaseMigrationTitle", "Database Migration");
            var message = Translate.String("DatabaseMigrationDescription", "Your database needs to be migrated to the new encryption format for enhanced security.") +
                Environment.NewLine + Environment.NewLine +
                Translate.String("DatabaseMigrationWarning", "Do not close the application during migration. A backup will be created automatically before any changes are made.");
            
            if (MessageBox.Show(message, migrationTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Records whether anything was running, so the same kind of server can be restarted
            // afterwards or, after a failure, the in-process one restarted.
            bool wasStarted = false;
            try
            {
                IsDatabaseMigrationInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                wasStarted = IsStarted;
                if (wasStarted)
                {
                    // Stop runs on a worker thread and stops either the service or the in-process
                    // server; a 500 ms pause follows before the database file is touched.
                    await System.Threading.Tasks.Task.Run(() => Stop());
                    await System.Threading.Tasks.Task.Delay(500);
                }
                // migrationSucceeded is always true when this line completes: any failure in
                // ExecuteServerMigration throws out of the await into the catch below.
                bool migrationSucceeded = await System.Threading.Tasks.Task.Run(() => {
                    ExecuteServerMigration();
                    return true;
                });
                // Caching false stops IsMigrationNeeded from analysing the file again and turns
                // CanMigrateDatabase off.
                Execute.OnUIThread(() => { _migrationNeededCached = false; NotifyChange(() => this.IsMigrationNeeded); NotifyChange(() => this.CanMigrateDatabase); });
                if (wasStarted && migrationSucceeded)
                {
                    // The restart is not awaited, so the finally block may reset the cursor and
                    // the in-progress flag while the server is still starting. The success message
                    // appears only after the restart, and a restart failure shows a start error
                    // instead.
                    _ = System.Threading.Tasks.Task.Run(async () => {
                        try
                        {
                            if (IsServiceInstalled) { StartService(); Execute.OnUIThread(() => ShowMigrationSuccess(migrationTitle)); }
                            else {
                                server.Start(App.Config.PortNumber);
                                await System.Threading.Tasks.Task.Delay(100);
                                Execute.OnUIThread(() => { IsStarted = true; NotifyChange(() => this.PortNumber); });
                                Execute.OnUIThread(() => ShowMigrationSuccess(migrationTitle));
                            }
                        }
                        catch (Exception ex) { Execute.OnUIThread(() => Show.Error("ErrorStartingServer", ex.Message)); }
                    });
                }
                else if (migrationSucceeded) { ShowMigrationSuccess(migrationTitle); }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Translate.String("MigrationFailed", "Migration failed. See error details below.") + Environment.NewLine + Environment.NewLine + ex.Message, migrationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                // After a failure only an in-process server is restarted; a stopped service stays
                // stopped, and errors from this restart are ignored.
                if (wasStarted && !IsServiceInstalled) {
                    try { Start(); } catch { }
                }
            }
            finally { Mouse.OverrideCursor = null; IsDatabaseMigrationInProgress = false; }
        }

        /// <summary>
        /// The order matters: the file is re-encrypted first, then opened with the password that
        /// step returns and checked for version and integrity, and only after that is the admin
        /// account updated.
        /// </summary>
        private void ExecuteServerMigration()
        {
            try
            {
                string newPassword = MigrateEncryption();
                OpenAndVerifyDatabase(newPassword);
                MigrateAdminPassword();
            }
            finally
            {
                // The instance opened by OpenAndVerifyDatabase is disposed and cleared even when a
                // step throws, as App does on exit.
                if (Database.Instance != null) { Database.Instance.Dispose(); Database.Instance = null; }
            }
        }

        private string MigrateEncryption()
        {
            var candidates = DatabaseHelper.GetLegacyPasswordCandidates();
            string newPassword = DatabaseHelper.DatabasePassword;
            string result = null;
            var errors = new System.Text.StringBuilder();
            int i = 0;
            // Candidates are tried in order. One whose analysis is not RC4Legacy is skipped
            // without an error entry, and the first successful Migrate ends the loop. For example,
            // candidate 1 throws and is logged as "Variant 1: ...", candidate 2 analyses as
            // another type and is skipped, and candidate 3 migrates and its result is returned.
            foreach (var candidate in candidates)
            {
                i++;
                try
                {
                    var info = DatabaseEncryptionAnalyzer.AnalyzeDatabase(App.DatabaseFile, candidate);
                    if (info.EncryptionType != EncryptionType.RC4Legacy) continue;
                    result = DatabaseMigrator.Migrate(App.DatabaseFile, candidate, newPassword, msg => { });
                    break;
                }
                catch (Exception ex) { errors.AppendLine($"Variant {i}: {ex.GetType().Name}: {ex.Message}"); if (ex.InnerException != null) errors.AppendLine("  Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message); }
            }
            // When no candidate migrated, the thrown message ends with the collected per-candidate
            // errors, which the caller shows in its failure box.
            if (result == null) throw new InvalidOperationException(Translate.String("MigrationErrorUnableToMigrate", "Unable to migrate database. The database file may be corrupted or encrypted with an unknown password.") + Environment.NewLine + Environment.NewLine + errors?.ToString());
            // OpenAndVerifyDatabase opens the database with this returned value.
            return result;
        }

        private void OpenAndVerifyDatabase(string newPassword)
        {
            Database.Instance = new Database(App.DatabaseFile, newPassword);
            DatabaseHelper.CheckDatabaseVersion(Database.Instance);
            Database.Instance.CheckDatabaseIntegrity();
        }

        private void MigrateAdminPassword()
        {
            var userRepo = new UserRepository();
            var admin = userRepo.GetByLogin(DatabaseHelper.DefaultAdminName);
            string adminPassword = SecureConfigurationManager.DefaultAdminPassword;
            if (admin != null)
            {
                // An existing admin is reset to the default admin password, hashed with PBKDF2,
                // and its legacy Password field is cleared; a missing admin is created with the
                // same hash and IdNumber "0".
                admin.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(adminPassword, 10000, 16, 32);
                admin.Password = null;
                userRepo.Update(admin);
            }
            else
            {
                userRepo.Add(new User { Login = DatabaseHelper.DefaultAdminName, PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(adminPassword, 10000, 16, 32), Name = DatabaseHelper.DefaultAdminName, IdNumber = "0" });
            }
        }

        private void ShowMigrationSuccess(string migrationTitle)
        {
            MessageBox.Show(Translate.String("MigrationSuccess", "Database migration completed successfully! You can now close this window."), migrationTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CreateServer()
        {
            // Clears the list, stops any previous server and wires up a new one; in the shown code
            // it is called only from the constructor, where no server exists yet.
            Clients.Clear();

            if (server != null)
                server.Stop();

            server = new Server();

            server.ClientConnected += (s, e) =>
            {
                Clients.Add(e.Result);
            };

            server.ClientDisconnected += (s, e) =>
            {
                Clients.Remove(e.Result);
            };
        }

        private void EnsureInstalledServiceMasterKeyStore()
        {
            string errorMessage;
            // The result and error text are not used, so Activate goes on to read the service
            // state whether or not this succeeds.
            Helpers.WindowsServiceHelpers.TryEnsureMachineMasterKeyFromActiveKey(out errorMessage);
        }
    }
}
