/*
 * Shows and edits a patient progress report built from saved work/rest sessions. The constructor
 * loads any missing session graphs and the therapist from repositories, and fails if a graph
 * cannot be found. It then picks the report's condition and builds the quality-of-life graph,
 * comparison graph, data table and paged EMG graphs. Each editable text field and the referrer
 * notify CanSave, which also decides whether closing asks for confirmation. Save, SaveReportToDisk
 * and Print first copy the screen's values back into the report through SetPropertiesFrom. Save
 * then stores the report as new or updated and clears IsNew.
 */
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Views;
using ObnoTec.Views.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using ObnoTec.Controls;
using ObnoTec.Localization;
using Path = System.IO.Path;
using Condition = ObnoTec.Models.Condition;

namespace ObnoTec.ViewModels {
    public class ProgressReportViewModel : StackableScreenViewModel {
        /// <summary>
        /// Repositories are fetched once per instance, in field initializers that run before the
        /// constructor body.
        /// </summary>
        private IUserRepository userRepo = Repository.Get<IUserRepository>();
        private IReferrerRepository referrerRepo = Repository.Get<IReferrerRepository>();
        private IProgressReportRepository reportRepo = Repository.Get<IProgressReportRepository>();
        private ISessionRepository sessionRepo = Repository.Get<ISessionRepository>();
        private IGraphRepository graphRepo = Repository.Get<IGraphRepository>();

        /// <summary>
        /// One entry per page, addressed by the 1-based EmgPageNumber and rebuilt whenever ViewMode
        /// changes.
        /// </summary>
        private IEnumerable<GraphsPage> emgPages;
        /// <summary>
        /// Holds the same array as report.Sessions at construction; graph pages, scales and
        /// clipboard text are built from it.
        /// </summary>
        private WorkRestSession[] sessions;

        private QualityOfLifeGraph _qolGraph;
        private ComparisonGraph _comparisonGraph;
        private ProgressReportDataTable _dataTable;

        private ProgressReport report;

        public EntrySet Details { get; private set; }

        public Condition Condition { get; private set; }

        public IEnumerable<Referrer> Referrers { get; private set; }

        public IEnumerable<WorkRestSession> Sessions => report.Sessions;

        public int SessionCount => Sessions.Count();
        
        public DateTime Date => report.Date;
        
        public Patient Patient => report.Patient;
        
        public User Therapist => report.Therapist;

        public WorkRestSession Selected {
            get {
                // An index past the end yields null instead of throwing.
                if(SelectedSession >= Sessions.Count()) {
                    return null;
                }

                return Sessions.ElementAt(SelectedSession);
            }
        }
        
        private Referrer _referrer;
        public Referrer Referrer {
            get => _referrer;
            set {
                if (_referrer != value) {
                    _referrer = value;
                    NotifyChange(() => Referrer);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private ViewMode _viewMode;
        public ViewMode ViewMode {
            get => _viewMode;
            set {
                if (_viewMode != value) {
                    _viewMode = value;
                    // Pages are rebuilt before the notifications so that EmgPageCount and EmgPage
                    // read the new set. EmgPageNumber is left unchanged.
                    emgPages = GraphsPage.CreatePages(sessions, ViewMode, null);
                    NotifyChange(() => ViewMode);
                    NotifyChange(() => EmgPageCount);
                    NotifyChange(() => EmgPage);
                    NotifyChange(() => CanSave);
                }
            }
        }
                
        private int _selectedSession;
        public int SelectedSession {
            get => _selectedSession;
            set {
                if (_selectedSession != value) {
                    _selectedSession = value;
                    NotifyChange(() => SelectedSession);
                    NotifyChange(() => Selected);
                }
            }
        }
        
        private string _problemsIdentifiedByTherapist;
        public string ProblemsIdentifiedByTherapist {
            get => _problemsIdentifiedByTherapist;
            set {
                if (_problemsIdentifiedByTherapist != value) {
                    _problemsIdentifiedByTherapist = value;
                    NotifyChange(() => ProblemsIdentifiedByTherapist);
                    NotifyChange(() => CanSave);
                }
            }
        }
                
        private string _finalAssessmentComments;
        public string FinalAssessmentComments {
            get => _finalAssessmentComments;
            set {
                if (_finalAssessmentComments != value) {
                    _finalAssessmentComments = value;
                    NotifyChange(() => FinalAssessmentComments);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _prioritiesAndPatientGoals;
        public string PrioritiesAndPatientGoals {
            get => _prioritiesAndPatientGoals;
            set {
                if (_prioritiesAndPatientGoals != value) {
                    _prioritiesAndPatientGoals = value;
                    NotifyChange(() => PrioritiesAndPatientGoals);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _initialAssessmentComments;
        public string InitialAssessmentComments {
            get => _initialAssessmentComments;
            set {
                if (_initialAssessmentComments != value) {
                    _initialAssessmentComments = value;
                    NotifyChange(() => InitialAssessmentComments);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _principalTreatments;
        public string PrincipalTreatments {
            get => _principalTreatments;
            set {
                if (_principalTreatments != value) {
                    _principalTreatments = value;
                    NotifyChange(() => PrincipalTreatments);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _commentsRe;
        public string CommentsRe {
            get => _commentsRe;
            set {
                if (_commentsRe != value) {
                    _commentsRe = value;
                    NotifyChange(() => CommentsRe);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _referralDate;
        public string ReferralDate {
            get => _referralDate;
            set {
                if (_referralDate != value) {
                    _referralDate = value;
                    NotifyChange(() => ReferralDate);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _initialTreatmentDate;
        public string InitialTreatmentDate {
            get => _initialTreatmentDate;
            set {
                if (_initialTreatmentDate != value) {
                    _initialTreatmentDate = value;
                    NotifyChange(() => InitialTreatmentDate);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _initialAssessmentDate;
        public string InitialAssessmentDate {
            get => _initialAssessmentDate;
            set {
                if (_initialAssessmentDate != value) {
                    _initialAssessmentDate = value;
                    NotifyChange(() => InitialAssessmentDate);
                    NotifyChange(() => CanSave);
                }
            }
        }
        
        private string _finalAssessmentDate;
        public string FinalAssessmentDate {
            get => _finalAssessmentDate;
            set {
                if (_finalAssessmentDate != value) {
                    _finalAssessmentDate = value;
                    NotifyChange(() => FinalAssessmentDate);
                    NotifyChange(() => CanSave);
                }
            }
        }

        /// <summary>
        /// A new report can always be saved. Otherwise report.CanSetPropertiesFrom decides, given
        /// this view model.
        /// </summary>
        public bool CanSave => IsNew || report.CanSetPropertiesFrom(this);
        
        public bool IsNew { get; private set; }

        /// <summary>
        /// True if any session has two channels. The same test is passed to the comparison graph
        /// and the data table.
        /// </summary>
        public bool HasTwoChannels => Sessions.Any(s => s.HasTwoChannels);

        public int EmgPageCount => emgPages?.Count() ?? 0;

        private int _emgPageNumber;
        public int EmgPageNumber {
            get => _emgPageNumber;
            set {
                if (_emgPageNumber != value) {
                    _emgPageNumber = value;
                    NotifyChange(() => EmgPageNumber);
                    NotifyChange(() => EmgPage);
                }
            }
        }
        
        public GraphsPage EmgPage {
            get {
                // Page numbers are 1-based. A page number of 0, a negative number, a number past
                // the end, or a missing page list all yield null.
                if(emgPages == null || EmgPageNumber <= 0 || EmgPageNumber > EmgPageCount) {
                    return null;
                }
                return emgPages.ElementAt(EmgPageNumber - 1);
            }
        }

        public QualityOfLifeGraph QolGraph {
            get => _qolGraph;
            set {
                if (_qolGraph != value) {
                    _qolGraph = value;
                    NotifyChange(() => QolGraph);
                }
            }
        }

        public ComparisonGraph ComparisonGraph {
            get => _comparisonGraph;
            set {
                if (_comparisonGraph != value) {
                    _comparisonGraph = value;
                    NotifyChange(() => ComparisonGraph);
                }
            }
        }

        public ProgressReportDataTable DataTable {
            get => _dataTable;
            set {
                if (_dataTable != value) {
                    _dataTable = value;
                    NotifyChange(() => DataTable);
                }
            }
        }

        public ProgressReportViewModel(ProgressReport report, bool isNew) {
            sessions = report.Sessions;

            var referrers = referrerRepo.GetAll();
            
            foreach (var session in sessions) {
                // Graphs not already attached are loaded by id. If any is still missing
                // afterwards, construction aborts with a translated error.
                if (session.Graph == null) {
                    session.Graph = graphRepo.GetById(session.GraphId);
                }
            }
            
            if (!sessions.All(s => s.Graph != null)) {
                throw new ApplicationException(Translate.String("MissingGraphs"));
            }
            // SingleOrDefault leaves Referrer null when no referrer matches, and throws if more
            // than one shares the id.
            report.Referrer = referrers.SingleOrDefault(r => r.Id == report.ReferrerId);

            if (report.Therapist == null) {
                report.Therapist = userRepo.GetById(report.TherapistId);
            }
            
            // The report is assigned before SetPropertiesFrom runs because CanSave and the
            // report-backed properties read this field.
            this.report = report;

            this.SetPropertiesFrom(report);
                        
            IsNew = isNew;
            Details = new EntrySet(sessions);
            SelectedSession = 0;
            EmgPageNumber = 1;
            Referrers = referrers;
            // Picks the most frequent non-zero ConditionId among the sessions; for ids 3, 0, 5, 3
            // it is 3. On a tie the id seen first wins, since GroupBy keeps first-appearance order
            // and OrderByDescending is stable. With no non-zero ids the result is null.
            Condition = sessions
                .Select(s => s.ConditionId)
                .Where(id => id != default(long))
                .GroupBy(id => id)
                .OrderByDescending(g => g.Count())
                .Select(g => App.GetCondition(g.Key))
                .FirstOrDefault();
            report.Condition = Condition;
            
            QolGraph = new QualityOfLifeGraph(sessions);
            ComparisonGraph = new ComparisonGraph(sessions, sessions.Any(s => s.HasTwoChannels));
            DataTable = new ProgressReportDataTable(sessions, sessions.Any(s => s.HasTwoChannels));

            // If report.ViewMode equals the field's current value, the setter does nothing and the
            // pages stay unbuilt; the null check below covers that case.
            ViewMode = report.ViewMode;
            
            if (emgPages == null) {
                emgPages = GraphsPage.CreatePages(sessions, ViewMode, null);
            }
            
            // A new report sets its referral date to today and takes its treatment and assessment
            // dates from the first and last sessions in array order. With no sessions only the
            // referral date is set. A saved report keeps all four dates as stored.
            if (IsNew) {
                ReferralDate = DateTime.Now.ToShortDateString();
                if (sessions.Count() > 0) {
                    InitialTreatmentDate = sessions.First().Date.ToShortDateString();
                    InitialAssessmentDate = sessions.First().Date.ToShortDateString();
                    FinalAssessmentDate = sessions.Last().Date.ToShortDateString();
                }
            } else {
                ReferralDate = report.ReferralDate;
                InitialTreatmentDate = report.InitialTreatmentDate;
                InitialAssessmentDate = report.InitialAssessmentDate;
                FinalAssessmentDate = report.FinalAssessmentDate;
            }
        }

        public override bool CanClose() {
            // Closing asks for confirmation only while CanSave is true.
            return (!CanSave
                || Show.Confirmation("ConfirmAbortProgressReport"));
        }

        public void CopyTableToClipboard() {
            // Puts tab-separated table text built from the sessions onto the clipboard, with
            // HasTwoChannels passed to the text builder.
            Clipboard.SetText(ProgressReportDataTable.GetTsvText(sessions, HasTwoChannels));
        }

        public void Save() {
            report.SetPropertiesFrom(this);
            
            // Foreign keys are refreshed from the attached objects, and a missing referrer or
            // condition is stored as 0.
            report.PatientId = report.Patient.Id;
            report.ReferrerId = report.Referrer == null ? 0 : report.Referrer.Id;
            report.ConditionId = Condition == null ? 0 : Condition.Id;

            if(IsNew) {
                reportRepo.Add(report);
            } else {
                reportRepo.Update(report);
            }

            // After the first save, later saves go through Update, and CanSave is re-evaluated.
            IsNew = false;
            NotifyChange(() => IsNew);
            NotifyChange(() => CanSave);
        }

        public void SaveReportToDisk() {
            this.report.SetPropertiesFrom(this);
                        
            var scales = GetScales();
            var document = PrintHelper.CreateProgressReport(report, Details, scales);
            // When PdfPrinter.Print reports that it did not save, the same document is offered
            // through the print dialog instead.
            var saved = PdfPrinter.Print(document);
            if (!saved) {
                Show.PrintDialog(document);
            }
        }

        public void Print() {
            this.report.SetPropertiesFrom(this);
            // Scales are taken from the current EMG pages, as in SaveReportToDisk.
            var scales = GetScales();
            var document = PrintHelper.CreateProgressReport(report, Details, scales);
            Show.Screen(new PrintViewModel(document), false);
        }

        private GraphsScales[] GetScales() {
            // Builds one GraphsScales per EMG page, holding separate work and rest scale arrays.
            return emgPages
                .Select(p => new GraphsScales {
                    Work = GetScales(p.WorkGraphs),
                    Rest = GetScales(p.RestGraphs)
                })
                .ToArray();
        }

        private static double[] GetScales(GraphsList list) {
            if (list == null) {
                return null;
            }

            // Each graph group contributes the ScaleY of its first graph, or 1 when the group is
            // empty. Groups with first ScaleY values 2.5 and 4 around an empty group give 2.5, 1,
            // 4. A missing list gives null.
            return list.Graphs
                .Select(g => g.graphs.Count == 0 ? 1 : g.graphs.First().ScaleY)
                .ToArray();
        }
        
        protected override string GetScreenName() {
            return Translate.String("PatientProgressReport");
        }
    }
}
