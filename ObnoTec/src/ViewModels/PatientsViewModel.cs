/*
 * Drives the patient database screen: it tracks the patient chosen in `PatientList` and exposes
 * that patient's sessions and game sessions, which are loaded from the repositories on first read.
 * It also raises the `Can…` flags that enable the screen's actions, and runs those actions by
 * calling the repositories and opening other screens through `Show`. Whenever
 * `PatientList.SelectedPatient` changes, `NotifySelectedPatientChanged` copies the patient into
 * `App.Patient` and re-raises every dependent property. Session checkboxes report back through
 * `SelectedSessionsChanged`, which caps the selection at ten for `CreateProgressReport`.
 * `ExportPatientSessions` fills in each session's related records before handing them to
 * `ExportHelper`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObnoTec.Framework;
using ObnoTec.Communication;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Localization;
using System.Windows.Controls;
using System.Printing;
using System.Windows.Xps;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Windows.Forms;
namespace ObnoTec.ViewModels
{
    public class PatientsViewModel : ScreenViewModel
    {
        private SessionViewModel _selectedSession;
        private GameSessionViewModel _selectedGameSession;

        public DeviceManager Manager { get { return App.DeviceManager; } }

        public PatientListViewModel PatientList { get; set; }

        public ObservableCollection<SessionViewModel> Sessions
        {
            get
            {
                if (SelectedPatient == null)
                    return null;
                // Lazy load: the repository is queried only while the patient's session view
                // models are null, and afterwards the cached collection is returned. Whatever sets
                // them back to null causes a fresh load on the next read.
                if (SelectedPatient.Sessions == null)
                {
                    SelectedPatient.Patient.Sessions = sessionRepo.GetAllForPatient(SelectedPatient.Patient.Id).ToList();
                    SelectedPatient.CreateSessionViewModels();
                }
                return SelectedPatient.Sessions;
            }
        }

        public ObservableCollection<GameSessionViewModel> GameSessions
        {
            get
            {
                if (SelectedPatient == null)
                    return null;
                if (SelectedPatient.GameSessions == null)
                {
                    SelectedPatient.Patient.GameSessions = gameSessionRepo.GetAllForPatient(SelectedPatient.Patient.Id).ToList();
                    SelectedPatient.CreateGameSessionViewModels();
                }
                return SelectedPatient.GameSessions;
            }
        }

        public SessionViewModel SelectedSession
        {
            get { return _selectedSession; }
            set
            {
                if (_selectedSession != value)
                {
                    _selectedSession = value;
                    // The three flags below read `SelectedSession`, so they are re-raised on every
                    // change to keep the bound commands in step.
                    NotifyChange(() => SelectedSession);
                    NotifyChange(() => CanDeleteSession);
                    NotifyChange(() => CanShowSessionNotes);
                    NotifyChange(() => CanReviewSession);
                }
            }
        }

        public GameSessionViewModel SelectedGameSession
        {
            get { return _selectedGameSession; }
            set
            {
                if (_selectedGameSession != value)
                {
                    _selectedGameSession = value;
                    NotifyChange(() => SelectedGameSession);
                    NotifyChange(()=>CanDeleteSession);
                }
            }
        }
        /// <summary>
        /// No backing field: the value always comes from `PatientList`, and change notices for it
        /// are relayed by the handler that the constructor attaches.
        /// </summary>
        public PatientViewModel SelectedPatient
        {
            get { return PatientList.SelectedPatient; }
        }

        public bool CanEdit { get { return SelectedPatient != null; } }
        public bool CanDelete { get { return SelectedPatient != null; } }
        /// <summary>
        /// Reading `Sessions` here can trigger the lazy repository load, so a binding on this flag
        /// may be the first thing that queries the database.
        /// </summary>
        public bool CanViewHomeReport { get { return SelectedPatient != null && Sessions!=null && Sessions.Any();} }
        public bool CanDeleteSession { get { return SelectedSession != null || SelectedGameSession!=null; } }
        public bool CanShowSessionNotes { get { return SelectedSession != null; } }
        public bool CanReviewSession { get { return SelectedSession != null; } }
        public bool CanStartProtocol { get { return SelectedPatient != null; } }
        /// <summary>
        /// Enabled only when at least one of the patient's sessions is a `DeviceSession`, not just
        /// any session.
        /// </summary>
        public bool CanViewDeviceReport { get { return SelectedPatient != null && Sessions!=null && Sessions.Any(s=>s.Session is DeviceSession);} }
        public bool CanCreateProgressReport { get { return Sessions!=null && Sessions.Any(s => s.IsSelected); } }
        public bool CanDeselectAllSessions { get { return Sessions!=null &&  Sessions.Any(s => s.IsSelected); } }

        /// <summary>
        /// Field initialisers run before the constructor body, so the repositories are already
        /// resolved when the constructor's `NotifySelectedPatientChanged` touches `Sessions`.
        /// </summary>
        IPatientRepository patientRepo = Repository.Get<IPatientRepository>();
        ISessionRepository sessionRepo = Repository.Get<ISessionRepository>();
        IGameSessionRepository gameSessionRepo = Repository.Get<IGameSessionRepository>();
        IProgressReportRepository reportRepo = Repository.Get<IProgressReportRepository>();

        public PatientsViewModel()
        {
            PatientList = new PatientListViewModel();
            // Choosing a patient in the list, rather than merely selecting one, goes straight to
            // the protocol screen.
            PatientList.PatientChosen += (s, e) => StartProtocol();
            // Only a `SelectedPatient` change is forwarded; other property changes on the list are
            // ignored.
            PatientList.PropertyChanged += (s, e) => {
                if (e.Is<PatientListViewModel>(x => x.SelectedPatient))
                    NotifySelectedPatientChanged();
            };
            // Syncs `App.Patient` and all flags with whatever the list has selected at
            // construction, because no change event fires for that initial state.
            NotifySelectedPatientChanged();
        }

        /// <summary>
        /// Re-raises the session-dependent flags when the screen becomes active again, since
        /// sessions may have been added or removed while another screen was showing.
        /// </summary>
        public override void Activate()
        {
            NotifyChange(() => Sessions);
            NotifyChange(() => CanCreateProgressReport);
            NotifyChange(() => CanViewHomeReport);
            NotifyChange(() => CanViewDeviceReport);
            NotifyChange(() => CanExportPatientSessions);
        }

        public void Edit()
        {
            Show.Screen(new EditPatientViewModel(SelectedPatient.Patient));
        }

        public void Add()
        {
            Show.Screen(new EditPatientViewModel(null));
        }

        public void Delete()
        {
            if (Show.Confirmation("ConfirmDeletePatient"))
            {
                // The patient is removed from the repository first and then from the list's
                // collection, and both happen only after the user confirms.
                patientRepo.Remove(SelectedPatient.Patient.Id);
                PatientList.Patients.Remove(SelectedPatient);
            }
        }

        public void ViewDeviceReport()
        {
            Show.Screen(new HomeReportViewModel(ReportHelper.CreateDeviceReport(SelectedPatient.Patient),true));
        }

        public void DownloadReport()
        {
            Show.Window(new DownloadHomeReportViewModel(SelectedPatient.Patient));
        }

        public void ViewHomeReport()
        {
            Show.Screen(new HomeReportViewModel(SelectedPatient.Patient));
        }

        public void ReviewSession()
        {
            // The session is captured before the loop below, which clears the session data of
            // every listed patient.
            Session session = SelectedSession.Session;
            foreach (var patient in PatientList.Patients)
                patient.ClearSessions();
            Show.Screen(new ReviewSessionViewModel(session, false));
        }

        public void DeleteSession()
        {
            if (Show.Confirmation("ConfirmDeleteSession"))
            {
                // A selected game session takes precedence, so when both kinds are selected only
                // the game session is deleted.
                if (SelectedGameSession != null)
                {
                    gameSessionRepo.Remove(SelectedGameSession.Session.Id);
                    SelectedPatient.Patient.GameSessions.Remove(SelectedGameSession.Session);
                    SelectedPatient.GameSessions.Remove(SelectedGameSession);
                }
                else
                if (SelectedSession != null)
                {
                    
                    // Each deletion updates three places (repository, model list and view-model
                    // collection) so that storage, model and screen stay consistent without a
                    // reload.
                    sessionRepo.Remove(SelectedSession.Session);
                    SelectedPatient.Patient.Sessions.Remove(SelectedSession.Session);
                    SelectedPatient.Sessions.Remove(SelectedSession);
                }
                // The report and export flags depend on whether any sessions remain, so they are
                // re-raised after a deletion.
                NotifyChange(() => CanViewHomeReport);
                NotifyChange(() => CanViewDeviceReport);
                NotifyChange(() => CanExportPatientSessions);
            }
        }

        public void CreateProgressReport()
        {
            // The cast requires every selected session to be a `WorkRestSession`. Ordering by date
            // makes `First()` below the earliest session, so the report's condition comes from the
            // oldest selected session.
            var sessions = Sessions.Where(s => s.IsSelected).Select(s=>(WorkRestSession)s.Session).OrderBy(s=>s.Date).ToArray();
            if (sessions.Length==0)
                return;
            var patient = SelectedPatient.Patient;
            // `ViewMode` is `ViewMerged` if any one session has two channels. For example, with three
            // sessions of which one has two channels, the mode is `ViewMerged`.
            var report = new ProgressReport
            {
                Number = reportRepo.GetNextReportNumber(patient),
                Date = DateTime.Now,
                PatientId = patient.Id,
                Patient = patient,
                TherapistId = App.User.Id,
                Therapist = App.User,
                ConditionId = sessions.First().ConditionId,
                Sessions = sessions,
                ViewMode = sessions.Any(s=>s.HasTwoChannels) ? ViewMode.ViewMerged : ViewMode.ViewChannel1,
                ProblemsIdentifiedByTherapist = string.Join("\r\n\r\n", sessions.Select(s => 
                                                    {
                                                        // Produces one block per session: a general
                                                        // date/time, the localised "Condition" label, the
                                                        // condition text and then the session comments on
                                                        // the next line. Blocks are joined by a blank line.
                                                        string condition = App.GetCondition(s.ConditionId).String();
                                                        return string.Format("{0:g} {1}:- {2}\r\n{3}", s.Date, "Condition".String(), condition, s.Comments);
                                                    }))
            };
            Show.Screen(new ProgressReportViewModel(report, true));
        }

        public void DeselectAllSessions()
        {
            if (SelectedPatient != null)
            {
                // Iterates the patient's cached view models directly instead of the lazy
                // `Sessions` getter, so nothing is reloaded here.
                foreach (SessionViewModel session in SelectedPatient.Sessions)
                {
                    session.IsSelected = false;
                }
            }
        }

        public void ChooseSession()
        {
            ReviewSession();
        }

        public void StartProtocol()
        {
            Show.Screen(new ProtocolViewModel());
        }

        public void SelectedSessionsChanged(SessionViewModel session)
        {
            if (Sessions != null)
            {
                // Counts the checked sessions. With 11 checked, the session that was just ticked
                // is unchecked again, which brings the total back to 10.
                if (Sessions.Sum(s => s.IsSelected ? 1 : 0) > 10)
                {
                    // A null `session` (as passed from `NotifySelectedPatientChanged`) unchecks
                    // nothing, but the warning is still shown when more than ten are checked.
                    if (session != null)
                        session.IsSelected = false;
                    // The warning is marshalled to the UI thread because this method can be
                    // reached from a checkbox change notification.
                    Execute.OnUIThread(() => 
                        {
                            Show.Warning("ProgressReportSessionLimit");
                        });
                    
                }
            }
            // Raised unconditionally so the report and deselect buttons follow every selection
            // change, including a change of patient.
            NotifyChange (() => CanCreateProgressReport);
            NotifyChange(() => CanDeselectAllSessions);
        }
        public void ViewAttachments(SessionViewModel session)
        {
            Show.Window(new AttachmentsViewModel(session.Session));
            // Runs after `Show.Window` returns, so the attachment count shown in the list reflects
            // any changes made in that window.
            session.NofityAttachmentCountChange();
        }

        public void BackupData()
        {
            App.BackupData();
        }

        public void RefreshPatientGameSessions()
        {
            if (SelectedPatient != null)
            {
                // After the patient's game sessions are cleared, raising `GameSessions` makes
                // bindings read the getter again, which reloads from `gameSessionRepo` if the
                // collection is now null.
                SelectedPatient.ClearGameSessions();
                NotifyChange(() => GameSessions);
            }
        }

        public override void Close()
        {
            
            // Closing goes to the protocol screen only when a patient is selected; otherwise the
            // call does nothing.
            if (SelectedPatient != null)
                Show.Screen(new ProtocolViewModel());
        }

        void NotifySelectedPatientChanged()
        {
            // Shares the selection app-wide through `App.Patient`, and clears it to null when no
            // patient is selected.
            App.Patient = SelectedPatient == null ? null : SelectedPatient.Patient;
            NotifyChange(() => SelectedPatient);
            NotifyChange(() => Sessions);
            NotifyChange(() => GameSessions);
            NotifyChange(() => CanEdit);
            NotifyChange(() => CanDelete);
            NotifyChange(() => CanViewHomeReport);
            NotifyChange(() => CanStartProtocol);
            NotifyChange(() => CanViewDeviceReport);
            NotifyChange(() => CanExportPatientSessions);
            // Passing null refreshes the selection-dependent flags for the new patient without
            // unchecking any session.
            SelectedSessionsChanged(null);
        }

        public bool CanExportPatientSessions
        {
            get
            {
                return SelectedPatient != null && Sessions != null && Sessions.Any();
            }
        }

        public void ExportPatientSessions()
        {
            // The same checks as `CanExportPatientSessions` are repeated here, so a direct call
            // with no patient or no sessions only shows an error.
            if (SelectedPatient == null || Sessions == null || !Sessions.Any())
            {
                Show.Error("NoPatientOrSessionsSelected");
                return;
            }

            // Spaces in the names become underscores. For example, first name "A B" and surname
            // "C" give "A_B_C_Sessions_" followed by the date in yyyy-MM-dd form and ".zip".
            string defaultFileName = $"{SelectedPatient.Patient.FirstName}_{SelectedPatient.Patient.Surname}_Sessions_{DateTime.Now:yyyy-MM-dd}.zip".Replace(" ", "_");
            string outputPath = Show.SaveFileDialog(defaultFileName, ".zip", "ZIP Files|*.zip|CSV Files|*.csv");


            // A null path from the dialog leaves the method without exporting anything or showing
            // a message.
            if (outputPath != null)
            {
                try
                {
                    var sessionsToExport = Sessions.Select(s => s.Session).ToList();
                    if (!sessionsToExport.Any())
                    {
                        Show.Error("NoSessionsToExport");
                        return;
                    }

                    var graphRepo = Repository.Get<IGraphRepository>();
                    var conditionRepo = Repository.Get<IConditionRepository>();
                    var painTypeRepo = Repository.Get<IPainTypeRepository>();

                    // Conditions and pain types are loaded once and keyed by `Id`, so each session
                    // needs only a dictionary lookup. `ToDictionary` throws if two records share
                    // an `Id`, and that exception is caught by the handler below.
                    var conditions = conditionRepo.GetAll().ToDictionary(i => i.Id);
                    var painTypes = painTypeRepo.GetAll().ToDictionary(i => i.Id);

                    foreach (var session in sessionsToExport)
                    {
                        // Fills in related data that the sessions may lack so the export has the
                        // patient, graph, condition and pain type available.
                        if(session.Patient == null) session.Patient = SelectedPatient.Patient;
                        // A graph is fetched only when none is loaded and `GraphId` is nonzero.
                        if (session.Graph == null && session.GraphId != 0) session.Graph = graphRepo.GetById(session.GraphId);
                        // An id with no matching record sets the reference to null rather than
                        // throwing.
                        session.Condition = conditions.ContainsKey(session.ConditionId) ? conditions[session.ConditionId] : null;
                        session.PainType = painTypes.ContainsKey(session.PainTypeId) ? painTypes[session.PainTypeId] : null;
                    }

                    string resultPath = ExportHelper.ExportAllPatientSessions(SelectedPatient.Patient, sessionsToExport, outputPath);

                    // A null result from `ExportHelper` is reported as an error; otherwise the
                    // produced file is opened.
                    if (resultPath != null)
                    {
                        Show.Notice("SessionsExported");
                        ProcessHelper.OpenFile(resultPath);
                    }
                    else
                    {
                        Show.Error("ExportReturnedNullResult");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during loading or export is shown to the user with its message
                    // instead of propagating.
                    Show.Error("ExportFailed", ex.Message);
                }
            }
        }


        protected override string GetScreenName()
        {
            return "PatientDatabase".String();
        }
    }
}
