/*
 * Main window view model that holds the signed-in user and the current patient, swaps the central
 * screen between patients, protocol, reports, diagnostics and games, and opens dialogs for
 * settings, user and data tasks. Activate starts two background update checks and creates a device
 * watcher whose events re-raise SupportsReport, then shows the protocol screen when a patient is
 * set and the patient database otherwise; Deactivate disposes the watcher. Setting Patient or User
 * raises change notices for every property that reads it, so bindings such as WindowTitle and
 * CanStartProtocol re-evaluate. Restore, configuration changes, mirror settings and master key
 * recovery end in an application restart, and the restarting flag lets CanClose allow that without
 * an exit prompt. Banner text is read afresh from a BannerManager each time RefreshBanner
 * announces a change.
 */
using ObnoTec.Common;
using ObnoTec.Communication;
using ObnoTec.Data;
using ObnoTec.Framework;
using ObnoTec.Helpers.Banners;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Views.Parts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Application = System.Windows.Application;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// Serves as the window itself through CanClose, Activate and Deactivate, and as a WPF weak
    /// event listener, so the translation manager's language event does not keep this view model
    /// alive.
    /// </summary>
    public class MainViewModel : ScreenConductor, IWindow, IWeakEventListener
    {
        private User _user;
        private Patient _patient;
        private bool _isUpgradeAvailable;
        private bool _isManualUpgradeAvailable;
        /// <summary>
        /// Set to true just before a deliberate restart so that CanClose lets the window go without
        /// asking the user; a failed restore sets it back to false.
        /// </summary>
        private bool restarting;
        private ConnectionStateViewModel _connectionStateModel;
        private DeviceWatcher deviceWatcher;
        /// <summary>
        /// Forwards CanCreateProgressReport changes from the patients screen; OnActiveScreenChanged
        /// disposes it and replaces it whenever the active screen changes.
        /// </summary>
        private IDisposable _patientsScreenSubscription;
        public ObservableCollection<ConditionViewModel> Conditions { get; private set; }
        public ObservableCollection<PainTypeViewModel> PainTypes { get; private set; }
        public ObservableCollection<Game> Games { get; private set; }
        private IPatientRepository patientRepo = Repository.Get<IPatientRepository>();
        private ISessionRepository sessionRepo = Repository.Get<ISessionRepository>();
        private IConditionRepository conditionRepo = Repository.Get<IConditionRepository>();
        private IPainTypeRepository painTypeRepo = Repository.Get<IPainTypeRepository>();
        /// <summary>
        /// Sentinel entry placed first in Games; StartGame compares against this exact instance to
        /// open the full game list instead of launching a game.
        /// </summary>
        private readonly Game showAllGames = new Game("", "ShowAllGames", null, null);
        private readonly BannerManager _bannerManager = new BannerManager();

        /// <summary>
        /// Loads conditions and pain types once as view models and starts with the repository's
        /// default patient. User is assigned before Patient, so the WindowTitle notice raised by
        /// the Patient setter already has a user name to show.
        /// </summary>
        public MainViewModel(User user)
        {
            LanguageChangedEventManager.AddListener(TranslationManager.Instance, this);
            var conditions = conditionRepo.GetAll().Select(c => new ConditionViewModel(c));
            var painTypes = painTypeRepo.GetAll().Select(p => new PainTypeViewModel(p));
            User = user;
            Patient = patientRepo.GetDefaultPatient();
            Conditions = new ObservableCollection<ConditionViewModel>(conditions);
            PainTypes = new ObservableCollection<PainTypeViewModel>(painTypes);
            Games = new ObservableCollection<Game>(new[] { showAllGames }.Concat(Game.Games));
        }

        /// <summary>
        /// Under the WPF weak event pattern, returning false tells a manager the event was not
        /// handled here; only the language manager is handled, and it retranslates the title and
        /// all banner texts.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType != typeof(LanguageChangedEventManager))
            {
                return false;
            }
            NotifyChange(() => this.WindowTitle);
            RefreshBanner();
            return true;
        }

        public void RefreshWindowTitle()
        {
            NotifyChange(() => this.WindowTitle);
        }

        /// <summary>
        /// Short-circuit order matters: during any restart the window closes without prompts;
        /// otherwise the active screen must agree first, and only then is the user asked to
        /// confirm, so a refusing screen suppresses the prompt.
        /// </summary>
        public bool CanClose()
        {
            return FrameworkApplication.IsRestarting || restarting || (ActiveScreen.CanClose() && Show.Confirmation("ConfirmExit"));
        }

        public void Activate()
        {
            // Both checks run asynchronously and can only turn their flag on; any parse or
            // deserialization failure is swallowed and leaves the flag unchanged. For example, a
            // reported version 5.2.0 against UpdatesVersion 5.1.3 compares greater and sets
            // IsUpgradeAvailable.
            WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersion51x", delegate (string result)
            {
                try
                {
                    Version latestVersion = Version.Parse(JsonConvert.DeserializeObject<UpdateInfo>(result).Version);
                    if (latestVersion > Version.Parse(FrameworkApplication.UpdatesVersion))
                    {
                        IsUpgradeAvailable = true;
                    }
                }
                catch { }
            });
            WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersionManual51x", delegate (string result)
            {
                try
                {
                    ManualUpdateInfo manualUpdate = JsonConvert.DeserializeObject<ManualUpdateInfo>(result);
                    // The manual update notice appears only when its message version is newer than
                    // the one last dismissed and kept in the config: message 4 against dismissed 3
                    // shows it, while 3 against 3 does not.
                    if (manualUpdate.MessageVersion > App.Config.ManualUpdateDismissMessageVersion)
                    {
                        IsManualUpgradeAvailable = true;
                    }
                }
                catch { }
            });
            // The null check stops repeated activations from creating a second watcher; Deactivate
            // disposes it and clears the field, so the next activation builds a fresh one.
            if (deviceWatcher == null)
            {
                deviceWatcher = new DeviceWatcher(Manager);
                deviceWatcher.DeviceChanged += delegate (Device device)
                {
                    NotifyChange(() => this.SupportsReport);
                };
                deviceWatcher.DevicePropertyChanged += delegate (System.ComponentModel.PropertyChangedEventArgs e)
                {
                    // Only the two device properties that SupportsReport reads raise its notice;
                    // all other device property changes are ignored.
                    if (e.Is<Device>(d => d.SupportsHomeReport) || e.Is<Device>(d => d.IsSendingHomeReport))
                    {
                        NotifyChange(() => this.SupportsReport);
                    }
                };
            }
            // CanStartProtocol only requires a patient, so with the default patient loaded the
            // window normally opens on the protocol screen.
            if (CanStartProtocol)
            {
                StartProtocol();
            }
            else
            {
                ShowPatientDatabase();
            }
        }

        public void Deactivate()
        {
            if (deviceWatcher != null)
            {
                deviceWatcher.Dispose();
                deviceWatcher = null;
            }
        }
        public ConnectionStateViewModel ConnectionStateModel
        {
            get { return _connectionStateModel; }
            set
            {
                if (_connectionStateModel != value)
                {
                    _connectionStateModel = value;
                    NotifyChange(() => this.ConnectionStateModel);
                }
            }
        }
        /// <summary>
        /// The window title shows the user name, so a new user also raises a WindowTitle notice.
        /// </summary>
        public User User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    NotifyChange(() => this.User);
                    NotifyChange(() => this.WindowTitle);
                }
            }
        }
        /// <summary>
        /// Each notice here belongs to a property whose getter reads Patient; a new property that
        /// depends on the patient must be added to this list or its binding keeps showing the old
        /// value.
        /// </summary>
        public Patient Patient
        {
            get { return _patient; }
            set
            {
                if (_patient != value)
                {
                    _patient = value;
                    NotifyChange(() => this.Patient);
                    NotifyChange(() => this.CanStartProtocol);
                    NotifyChange(() => this.CanViewHomeReport);
                    NotifyChange(() => this.CanViewDeviceReport);
                    NotifyChange(() => this.CanPrintPatientDetails);
                    NotifyChange(() => this.CanPrintPatientSessions);
                    NotifyChange(() => this.WindowTitle);
                    NotifyChange(() => this.SupportsReport);
                }
            }
        }
        public DeviceManager Manager
        {
            get { return App.DeviceManager; }
        }
        /// <summary>
        /// Rebuilt on every read. With no patient it shows an empty name and "--" as the id, in
        /// confidential mode the name goes through MaskText, and the user label key switches
        /// between Username2 and TherapistName on IsRalveTro. User must be non-null whenever this
        /// is read.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                string patientName = Patient != null ? Patient.FullName : "";
                string patientId = Patient != null ? Patient.PatientId : "--";
                if (App.Options.IsConfidential)
                {
                    patientName = ConfidentialExtension.MaskText(patientName);
                }
                string version = FrameworkApplication.InformationalVersion;
                // Any informational version containing "999" gets a testing warning appended to
                // the title.
                if (version.Contains("999"))
                {
                    version += " (TESTING VERSION - NOT FOR PRODUCTION USE)";
                }
                return string.Format("{0} {1}     {2}: {3}     {4}: {5}     {6}: {7}", FrameworkApplication.Title, version, Translate.String(FrameworkApplication.IsRalveTro ? "Username2" : "TherapistName"), User.Name, Translate.String("PatientName"), patientName, Translate.String("PID"), patientId, App.Options.IsConfidential);
            }
        }
        /// <summary>
        /// True only when a device is connected, supports home reports, is currently sending one,
        /// and a patient is selected. The watcher events and the Patient setter are the only places
        /// that raise its notice.
        /// </summary>
        public bool SupportsReport
        {
            get
            {
                return Manager.Device != null && Manager.Device.SupportsHomeReport && Manager.Device.IsSendingHomeReport && Patient != null;
            }
        }
        public bool IsUpgradeAvailable
        {
            get { return _isUpgradeAvailable; }
            set
            {
                if (_isUpgradeAvailable != value)
                {
                    _isUpgradeAvailable = value;
                    NotifyChange(() => this.IsUpgradeAvailable);
                }
            }
        }
        public bool IsManualUpgradeAvailable
        {
            get { return _isManualUpgradeAvailable; }
            set
            {
                if (_isManualUpgradeAvailable != value)
                {
                    _isManualUpgradeAvailable = value;
                    NotifyChange(() => this.IsManualUpgradeAvailable);
                }
            }
        }
        public bool CanBackup
        {
            get { return !App.IsRemote; }
        }
        /// <summary>
        /// For a remote connection Database.Instance is never touched; the option is visible only
        /// for a local database still using the legacy connection, and MigrateOldDatabaseFormat
        /// re-raises it after a migration succeeds.
        /// </summary>
        public Visibility IsMigrateOldDatabaseFormatVisible
        {
            get
            {
                var database = App.IsRemote ? null : Database.Instance;
                if (database != null && database.UsesLegacyConnection)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Not cached: each read asks the banner manager, so the text properties below always
        /// describe whichever banner is current, and RefreshBanner is what makes bindings read them
        /// again.
        /// </summary>
        public BannerDefinition ActiveBanner
        {
            get { return _bannerManager.GetActiveBanner(); }
        }
        public bool IsBannerVisible
        {
            get { return ActiveBanner != null; }
        }
        public string BannerMessage
        {
            get
            {
                if (ActiveBanner == null)
                {
                    return string.Empty;
                }
                return Translate.String(ActiveBanner.MessageKey, ActiveBanner.MessageKey);
            }
        }
        public string BannerPrimaryButtonText
        {
            get
            {
                if (ActiveBanner == null)
                {
                    return string.Empty;
                }
                return Translate.String(ActiveBanner.PrimaryButtonKey, ActiveBanner.PrimaryButtonKey);
            }
        }
        public string BannerDismissButtonText
        {
            get
            {
                if (ActiveBanner == null)
                {
                    return string.Empty;
                }
                return Translate.String(ActiveBanner.DismissButtonKey, ActiveBanner.DismissButtonKey);
            }
        }
        /// <summary>
        /// Called after language changes, banner actions, dismissals and migration, since the
        /// banner manager has no notification of its own here.
        /// </summary>
        public void RefreshBanner()
        {
            NotifyChange(() => this.ActiveBanner);
            NotifyChange(() => this.IsBannerVisible);
            NotifyChange(() => this.BannerMessage);
            NotifyChange(() => this.BannerPrimaryButtonText);
            NotifyChange(() => this.BannerDismissButtonText);
        }
        public bool CanPrintPatientDetails
        {
            get
            {
                return Patient != null;
            }
        }
        public bool CanPrintPatientSessions
        {
            get
            {
                return Patient != null;
            }
        }
        /// <summary>
        /// Depends only on the type of the active screen, so OnActiveScreenChanged is what
        /// re-raises it.
        /// </summary>
        public bool CanPrintPatientSessionStatistics
        {
            get
            {
                return ActiveScreen is ReviewSessionViewModel;
            }
        }
        /// <summary>
        /// Queries the session repository on every evaluation just to test for any session; its
        /// notice is raised only by the Patient setter.
        /// </summary>
        public bool CanViewHomeReport
        {
            get
            {
                return Patient != null && sessionRepo.GetAllForPatient(Patient.Id).Any();
            }
        }
        public bool CanStartProtocol
        {
            get
            {
                return Patient != null;
            }
        }
        public bool CanViewDeviceReport
        {
            get
            {
                // Same pattern as CanViewHomeReport, but over the patient's device sessions, which
                // ViewDeviceReport turns into a report.
                return Patient != null && sessionRepo.GetAllDeviceSessionsForPatient(Patient.Id).Any();
            }
        }
        public bool CanCreateProgressReport
        {
            get
            {
                // False for any screen other than the patients screen; while that screen is active
                // its own value is forwarded through the subscription set up in
                // OnActiveScreenChanged.
                return ActiveScreen is PatientsViewModel viewModel && viewModel.CanCreateProgressReport;
            }
        }
        public bool DisableUsbSerialDevices
        {
            get => App.Config.DisableUsbSerialDevices;
            // There is no equality check, so every assignment writes the config file to disk
            // immediately and raises the notice.
            set
            {
                App.Config.DisableUsbSerialDevices = value;
                App.Config.Save(FrameworkApplication.ConfigPath);
                NotifyChange(nameof(this.DisableUsbSerialDevices));
            }
        }

        public void ShowPatientDatabase()
        {
            Show.Screen(new PatientsViewModel());
        }

        public void StartProtocol()
        {
            Show.Screen(new ProtocolViewModel());
        }

        public void SearchSessions()
        {
            Show.Screen(new SearchSessionsViewModel());
        }

        public void Close()
        {
            Show.Close(this);
        }

        public void PrintPatientDetails()
        {
            PrintHelper.PrintPatientDetails(Patient);
        }

        public void PrintPatientSessions()
        {
            // Reads Patient.Id, so a patient must be set; CanPrintPatientSessions reports exactly
            // that.
            PrintHelper.PrintSessions(Patient, sessionRepo.GetAllForPatient(Patient.Id));
        }

        public void PrintPatientList()
        {
            PrintHelper.PrintPatients(patientRepo.GetAll());
        }

        public void PrintPatientSessionStatistics()
        {
            // The cast yields null for any other screen type; CanPrintPatientSessionStatistics
            // reports whether the active screen is a review session.
            PrintHelper.PrintSession((ActiveScreen as ReviewSessionViewModel).Session);
        }

        public void ShowSavedDeviceReports()
        {
            Show.Window(new SavedDeviceReportsViewModel());
        }

        public void ViewHomeReport()
        {
            Show.Screen(new HomeReportViewModel(Patient));
        }

        public void DownloadReport()
        {
            Show.Window(new DownloadHomeReportViewModel(Patient));
        }

        public void ViewDeviceReport()
        {
            // The device report is shown in the same screen type as home reports, with the second
            // argument set to true.
            DeviceReport report = ReportHelper.CreateDeviceReport(Patient);
            Show.Screen(new HomeReportViewModel(report, true));
        }

        public void OpenExportedData()
        {
            ProcessHelper.OpenDirectory(App.ExportPath);
        }

        public void StartGame(Game game)
        {
            // A reference comparison with the sentinel decides between opening the game list for
            // the patient and launching the chosen game directly.
            if (game == showAllGames)
            {
                Show.Screen(new GameListViewModel(Patient));
            }
            else
            {
                GameHelper.StartGame(game, Patient);
            }
        }

        public void ShowGraphSetup()
        {
            Show.Window(new GraphSetupViewModel());
        }

        public void ShowProtocolSetup()
        {
            Show.Window(new ProtocolSetupViewModel());
        }

        public void BackupData()
        {
            App.BackupData();
        }

        public void Restore()
        {
            // The user confirms before picking a file; cancelling either the prompt or the file
            // dialog leaves everything untouched.
            if (Show.Confirmation("ConfirmRestore"))
            {
                string file = Show.OpenFileDialog(null, "ZIP Files|*.zip");
                if (file != null)
                {
                    try
                    {
                        // Set before any work so that the restart at the end closes the window
                        // without asking for confirmation.
                        restarting = true;

                        // The TRUNCATE checkpoint writes SQLite's write-ahead log into the main
                        // database file and empties the log; the connection is then disposed so
                        // the restore can replace the files in the data path.
                        Database.Instance.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
                        Database.Instance.Dispose();

                        BackupHelper.Restore(file, App.DataPath);

                        Show.Notice("RestoreComplete");
                        ProcessHelper.RestartApplication();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Since the database was disposed before restoring, every failure path
                        // must clear the flag and open a new Database on the same file, or later
                        // repository calls would run against a disposed instance.
                        restarting = false;
                        Database.Instance = new Database(App.DatabaseFile, DatabaseHelper.DatabasePassword);

                        // Checks run in order and the first match wins: a message containing both
                        // "too large" and "corrupted" yields BackupFileTooLarge, and a message
                        // matching nothing keeps InvalidBackupFile.
                        string errorMessage = "InvalidBackupFile";
                        if (ex.Message.Contains("too large"))
                        {
                            errorMessage = "BackupFileTooLarge";
                        }
                        else if (ex.Message.Contains("corrupted") || ex.Message.Contains("Invalid database"))
                        {
                            errorMessage = "CorruptedBackupFile";
                        }
                        else if (ex.Message.Contains("Unsafe file path"))
                        {
                            errorMessage = "UnsafeBackupFile";
                        }
                        else if (ex.Message.Contains("Invalid backup file"))
                        {
                            errorMessage = "InvalidBackupFile";
                        }

                        Show.Error(errorMessage);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure reopens the database the same way and shows the raw
                        // exception message.
                        restarting = false;
                        Database.Instance = new Database(App.DatabaseFile, DatabaseHelper.DatabasePassword);
                        Show.Error("Error", ex.Message);
                    }
                }
            }
        }

        public void DisplayErrorFile()
        {
            ProcessHelper.OpenErrorFile();
        }

        public void Configuration()
        {
            // The dialog returns null on cancel; otherwise the returned config is saved and the
            // application restarts so that the new settings take effect.
            Config result = Show.Window(new ConfigViewModel(App.Config));
            if (result != null)
            {
                restarting = true;
                result.Save(FrameworkApplication.ConfigPath);
                Show.Notice("ConfigChangeNeedsRestart");
                ProcessHelper.RestartApplication();
            }
        }

        public void ExportAllSessions()
        {
            string file = Show.SaveFileDialog(ExportHelper.GetDefaultAllSessionsFileName(), ".csv", "CSV Files|*.csv");
            if (file != null)
            {
                IEnumerable<Session> sessions = sessionRepo.GetAllWithPatients();
                // Conditions and pain types are looked up by id and attached to each session
                // before the export; a session whose id is not found gets null.
                var conditions = conditionRepo.GetAll().ToDictionary(i => i.Id);
                var painTypes = painTypeRepo.GetAll().ToDictionary(i => i.Id);
                foreach (Session session in sessions)
                {
                    session.Condition = conditions.ContainsKey(session.ConditionId) ? conditions[session.ConditionId] : null;
                    session.PainType = painTypes.ContainsKey(session.PainTypeId) ? painTypes[session.PainTypeId] : null;
                }

                ExportHelper.ExportAllSessions(sessions, file);
                Show.Notice("CsvExported");
                ProcessHelper.OpenFile(file);
            }
        }

        public void ExportAllPatientsSessionsToZip()
        {
            // The suggested name carries today's date in yyyy-MM-dd form, and the user may still
            // change it in the save dialog.
            string fileName = $"AllPatients_Sessions_{DateTime.Now:yyyy-MM-dd}.zip";
            string file = Show.SaveFileDialog(fileName, ".zip", "ZIP Files|*.zip");
            if (file != null)
            {
                try
                {
                    IEnumerable<Session> sessions = sessionRepo.GetAllWithPatients();
                    var conditions = conditionRepo.GetAll().ToDictionary(i => i.Id);
                    var painTypes = painTypeRepo.GetAll().ToDictionary(i => i.Id);
                    var graphRepo = Repository.Get<IGraphRepository>();
                    foreach (Session session in sessions)
                    {
                        session.Condition = conditions.ContainsKey(session.ConditionId) ? conditions[session.ConditionId] : null;
                        session.PainType = painTypes.ContainsKey(session.PainTypeId) ? painTypes[session.PainTypeId] : null;
                        // A graph is loaded only when none is attached yet and the id is non-zero,
                        // since an id of 0 means the session has no graph.
                        if (session.Graph == null && session.GraphId != 0)
                        {
                            session.Graph = graphRepo.GetById(session.GraphId);
                        }
                    }

                    // When there are no sessions at all an error is shown and no archive is
                    // written.
                    var patientSessions = sessions.GroupBy(s => s.Patient).ToList();

                    if (!patientSessions.Any())
                    {
                        Show.Error("NoSessionsToExport");
                        return;
                    }

                    ExportHelper.ExportAllPatientsSessionsToZip(patientSessions, file);
                    Show.Notice("SessionsExported");
                    ProcessHelper.OpenFile(file);
                }
                catch (Exception ex)
                {
                    // Any failure while loading or writing is reported with its message instead of
                    // escaping the command.
                    Show.Error("ExportFailed", ex.Message);
                }
            }
        }

        public void ExportAllPatients()
        {
            string file = Show.SaveFileDialog(ExportHelper.GetDefaultPatientsFileName(), ".csv", "CSV Files|*.csv");
            if (file != null)
            {
                ExportHelper.ExportAllPatients(patientRepo.GetAll(), file);
                Show.Notice("CsvExported");
                ProcessHelper.OpenFile(file);
            }
        }

        public void ImportPatientsFromCsv()
        {
            string file = Show.OpenFileDialog(null, "CSV Files|*.csv");
            if (file != null)
            {
                try
                {
                    IEnumerable<Patient> importedPatients = ExportHelper.ImportAllPatients(file);
                    var existingPatients = patientRepo.GetAll().ToList();
                    int importedCount = 0;
                    int replacedCount = 0;

                    foreach (var patient in importedPatients)
                    {
                        // Check if a patient with the same details already exists
                        bool exists = existingPatients.Any(p =>
                            PatientsEqual(p, patient));

                        // A row is skipped only when all eleven fields compared by PatientsEqual
                        // match an existing or earlier imported patient; PatientId is not
                        // compared, so the same id with different details is imported under a new
                        // id.
                        if (!exists)
                        {
                            // Check if PatientId already exists, if so generate a new unique one
                            if (existingPatients.Any(p => p.PatientId == patient.PatientId))
                            {
                                // Suffixes are tried upward from 1: with P001 and P001_1 already
                                // present, the loop rejects P001_1 and settles on P001_2.
                                string baseId = patient.PatientId;
                                int suffix = 1;
                                while (existingPatients.Any(p => p.PatientId == $"{baseId}_{suffix}"))
                                {
                                    suffix++;
                                }
                                patient.PatientId = $"{baseId}_{suffix}";
                            }

                            patientRepo.Add(patient);
                            // Adding to the local list means later rows in the same file are
                            // compared against this one, so duplicates within the file are skipped
                            // and generated ids stay unique.
                            existingPatients.Add(patient);
                            importedCount++;
                        }
                        else
                        {
                            // Counts duplicates that were skipped; no existing record is changed.
                            replacedCount++;
                        }
                    }

                    // A skipped count takes priority in the message, then a plain import count,
                    // then a notice that nothing was new; the patient database is shown in all
                    // three cases.
                    if (replacedCount > 0)
                    {
                        Show.Notice("ImportedPatientsWithSkipped", importedCount, replacedCount);
                    }
                    else if (importedCount > 0)
                    {
                        Show.Notice("ImportedPatients", importedCount);
                    }
                    else
                    {
                        Show.Notice("NoNewPatientsToImport");
                    }

                    // Navigate to Patient Database to show the imported patients
                    ShowPatientDatabase();
                }
                catch (ArgumentException ex)
                {
                    // Both handlers show the same ImportFailed message with the exception text, so
                    // a failed import leaves the current screen as it was.
                    Show.Error("ImportFailed: {0}", ex.Message);
                }
                catch (Exception ex)
                {
                    Show.Error("ImportFailed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Compares field by field with ==, so string fields match ordinally and case-sensitively:
        /// "smith" and "Smith" count as different patients.
        /// </summary>
        private static bool PatientsEqual(Patient a, Patient b)
        {
            return a.FirstName == b.FirstName &&
                   a.Surname == b.Surname &&
                   a.PostCode == b.PostCode &&
                   a.NhsNumber == b.NhsNumber &&
                   a.Notes == b.Notes &&
                   a.HomePhone == b.HomePhone &&
                   a.WorkPhone == b.WorkPhone &&
                   a.Sex == b.Sex &&
                   a.HospitalNumber == b.HospitalNumber &&
                   a.Country == b.Country &&
                   a.DateOfBirth == b.DateOfBirth;
        }

        public void MergeDatabase()
        {
            string file = Show.OpenFileDialog(null, "Database File|*.db");
            if (file != null)
            {
                // The source database is opened by the helper and disposed by the using block
                // after its contents are merged into the current database.
                using (var db = DatabaseHelper.TryOpenDatabaseWithFallback(file))
                {
                    DatabaseHelper.MergeDatabase(Database.Instance, db);
                }

                Show.Notice("MergeDatabaseSuccess");
                Show.Screen(new PatientsViewModel());
            }
        }

        public void MigrateOldDatabaseFormat()
        {
            // The migration dialog cannot be declined without leaving: a false result shuts the
            // application down, while success hides the menu option and refreshes the banner.
            if (Show.Window(new DatabaseMigrationViewModel()))
            {
                NotifyChange(() => this.IsMigrateOldDatabaseFormatVisible);
                RefreshBanner();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        public void BannerPrimaryAction()
        {
            BannerDefinition banner = ActiveBanner;
            if (banner == null)
            {
                return;
            }
            // Dispatch is by exact method name in the banner definition; an unknown name does
            // nothing, but the banner is still refreshed afterwards.
            switch (banner.PrimaryActionMethod)
            {
                case "MigrateOldDatabaseFormat":
                    MigrateOldDatabaseFormat();
                    break;
                case "ShowRecoveryKey":
                    ShowRecoveryKey();
                    break;
                case "BackupData":
                    BackupData();
                    break;
                default:
                    break;
            }
            RefreshBanner();
        }

        public void BannerDismiss()
        {
            BannerDefinition banner = ActiveBanner;
            if (banner == null)
            {
                return;
            }
            // Dismissal is by banner type, so the manager can move on to the next banner, which
            // RefreshBanner then exposes.
            _bannerManager.DismissBanner(banner.Type);
            RefreshBanner();
        }

        public void ShowUsers()
        {
            // User management opens only after the current user's password is checked again.
            if (Show.Window(new CheckPasswordViewModel(User)))
            {
                Show.Window(new UsersViewModel(User));
            }
        }

        public void SelectUser()
        {
            // A cancelled login returns null and keeps the current user; a new user updates the
            // title through the User setter.
            User = Show.Window(new LoginViewModel()) ?? User;
        }

        public void EditRegistrationDetails()
        {
            Show.Window(new RegistrationDetailsViewModel());
        }

        public void ShowReferrers()
        {
            Show.Window(new ReferrersViewModel());
        }

        public void ShowPainTypes()
        {
            Show.Window(new PainTypesViewModel());
        }

        public void ShowConditions()
        {
            Show.Window(new ConditionsViewModel());
        }

        public void ShowTemplates()
        {
            Show.Window(new TemplateListViewModel(false));
        }

        public void ShowPeriods()
        {
            Show.Window(new PeriodListViewModel(false));
        }

        public void ShowDiagnostics()
        {
            Show.Screen(new DiagnosticsViewModel());
        }

        public void ShowMirrorConfig()
        {
            Config result = Show.Window(new MirrorConfigViewModel(App.Config));
            if (result != null)
            {
                restarting = true;
                // Only MirrorReleaseBaseDir is taken from the dialog result and copied into a
                // clone of the current config, so other fields in the returned config are not
                // saved.
                Config config = (Config)App.Config.Clone();
                config.MirrorReleaseBaseDir = result.MirrorReleaseBaseDir;
                config.Save(FrameworkApplication.ConfigPath);
                Show.Notice("ConfigChangeNeedsRestart");
                ProcessHelper.RestartApplication();
            }
        }

        public void ShowSkiaSharpTest()
        {
            var window = new Window
            {
                Title = "SkiaSharp Graph Test View [TESTING]",
                Width = 900,
                Height = 700,
                Content = new SkiaSharpGraphTestView(),
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // Modal, so the main window is blocked until this test window is closed.
            window.ShowDialog();
        }

        public void ShowAbout()
        {
            Show.Window(new AboutViewModel());
        }

        public void ShowRecoveryKey()
        {
            Show.Window(new RecoveryKeyViewModel() { Mode = RecoveryKeyMode.BackupOnly });
        }

        public void RecoverMasterKey()
        {
            // The restart happens only when the restore dialog reports success.
            if (Show.Window(new RecoveryKeyViewModel() { Mode = RecoveryKeyMode.RestoreOnly }))
            {
                ProcessHelper.RestartApplication();
            }
        }

        public void ShowChangelog()
        {
            Show.Window(new ChangelogViewModel());
        }

        public void ShowOnlineSupport()
        {
            ProcessHelper.OpenOnlineSupport();
        }

        public void CheckForUpdates()
        {
            Show.Window(new CheckForUpdatesViewModel());
        }

        public void ShowManualUpdate()
        {
            Show.Window(new ManualUpdateViewModel());
        }

        protected override void OnActiveScreenChanged()
        {
            // The old subscription is disposed first so that a patients screen which is no longer
            // active stops forwarding its changes into this view model.
            _patientsScreenSubscription?.Dispose();
            _patientsScreenSubscription = null;

            if (ActiveScreen is PatientsViewModel patientsViewModel)
            {
                _patientsScreenSubscription = ForwardPropertyChange(patientsViewModel, p => p.CanCreateProgressReport, () => this.CanCreateProgressReport);
            }

            // Both properties depend only on the active screen, so they are re-raised on every
            // screen change whether or not a subscription was made.
            NotifyChange(() => this.CanPrintPatientSessionStatistics);
            NotifyChange(() => this.CanCreateProgressReport);
        }

        public void CreateProgressReport()
        {
            // Re-checks the screen and its flag, so calling this while another screen is active
            // does nothing.
            if (ActiveScreen is PatientsViewModel viewModel && viewModel.CanCreateProgressReport)
            {
                viewModel.CreateProgressReport();
            }
        }

        public void ShowSavedProgressReports()
        {
            Show.Window(new SavedProgressReportsViewModel());
        }
    }
}
