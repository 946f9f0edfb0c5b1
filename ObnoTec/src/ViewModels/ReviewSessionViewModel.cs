/*
 * Backs the review screen for one stored session. The constructor fills the passed session with
 * its therapist, attachments, graph and patient, then copies the editable values into backing
 * fields. CanSave compares those fields against the session, and Save writes them back and stores
 * everything through the repositories. The electrode placement is edited in place on its model
 * object, and the graph is shared with a ReviewGraphViewModel: ViewGraph hands over markers and
 * indicators, and the next Activate copies them back. Deactivate stores the graph's display
 * settings whenever the screen is left.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows.Data;
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using ObnoTec.Views.Documents;

namespace ObnoTec.ViewModels
{
	public class ReviewSessionViewModel : StackableScreenViewModel
	{
		/// <summary>
		/// Each repository is fetched at field initialisation, so all of them exist before the
		/// constructor body runs.
		/// </summary>
		private IAttachmentRepository attachmentRepo = Repository.Get<IAttachmentRepository>();
		private IConditionRepository conditionRepo = Repository.Get<IConditionRepository>();
		private ISessionRepository sessionRepo = Repository.Get<ISessionRepository>();
		private IGraphRepository graphRepo = Repository.Get<IGraphRepository>();
		private IUserRepository userRepo = Repository.Get<IUserRepository>();
		private IPatientRepository patientRepo = Repository.Get<IPatientRepository>();
		private IElectrodePlacementRepository elecRepo = Repository.Get<IElectrodePlacementRepository>();

		private ConditionViewModel _condition;
		private PainTypeViewModel _painType;
		private Patient _patient;
		private Session session;
		private bool _isNew;
		/// <summary>
		/// Decides what Close does: go to the patients screen, or close normally.
		/// </summary>
		private bool closeToDatabase;
		private string _comments;
		private int? _qualityOfLifeFactor;
		private int _sessionNumber;
		private double? _force;
		private double? _angle;
		/// <summary>
		/// Weight is always held in pounds, whatever unit Options shows; the Weight property
		/// converts on each get and set.
		/// </summary>
		private int _weightLbs;
		/// <summary>
		/// Set only by ViewGraph and cleared by Activate, so the marker copy-back happens once per
		/// visit to the graph screen.
		/// </summary>
		private ReviewGraphViewModel reviewGraphViewModel;
		/// <summary>
		/// Never null once the constructor has run: it is either loaded or created with default
		/// positions.
		/// </summary>
		private ElectrodePlacement electrodes;
		/// <summary>
		/// Cleared only at the end of Save; while set, CanSave reports true.
		/// </summary>
		private bool electrodesChanged;
		/// <summary>
		/// Raises CanSave as well because electrodesChanged alone can make it true.
		/// </summary>
		private void MarkElectrodesChanged()
		{
			electrodesChanged = true;
			NotifyChange(() => CanSave);
		}
		/// <summary>
		/// These position properties write straight into the ElectrodePlacement object, so the
		/// model changes as soon as the user edits a value. A notification is raised only when the
		/// value actually differs.
		/// </summary>
		public int ElectrodesImage
		{
			get => electrodes.Image;
			set
			{
				if (electrodes.Image != value)
				{
					electrodes.Image = value;
					NotifyChange(() => ElectrodesImage);
					MarkElectrodesChanged();
				}
			}
		}
		public int Minus1X
		{
			get => electrodes.Minus1X;
			set
			{
				if (electrodes.Minus1X != value)
				{
					electrodes.Minus1X = value;
					NotifyChange(() => Minus1X);
					MarkElectrodesChanged();
				}
			}
		}
		public int Minus1Y
		{
			get => electrodes.Minus1Y;
			set
			{
				if (electrodes.Minus1Y != value)
				{
					electrodes.Minus1Y = value;
					NotifyChange(() => Minus1Y);
					MarkElectrodesChanged();
				}
			}
		}
		public int Minus2X
		{
			get => electrodes.Minus2X;
			set
			{
				if (electrodes.Minus2X != value)
				{
					electrodes.Minus2X = value;
					NotifyChange(() => Minus2X);
					MarkElectrodesChanged();
				}
			}
		}
		public int Minus2Y
		{
			get => electrodes.Minus2Y;
			set
			{
				if (electrodes.Minus2Y != value)
				{
					electrodes.Minus2Y = value;
					NotifyChange(() => Minus2Y);
					MarkElectrodesChanged();
				}
			}
		}
		public int Plus1X
		{
			get => electrodes.Plus1X;
			set
			{
				if (electrodes.Plus1X != value)
				{
					electrodes.Plus1X = value;
					NotifyChange(() => Plus1X);
					MarkElectrodesChanged();
				}
			}
		}
		public int Plus1Y
		{
			get => electrodes.Plus1Y;
			set
			{
				if (electrodes.Plus1Y != value)
				{
					electrodes.Plus1Y = value;
					NotifyChange(() => Plus1Y);
					MarkElectrodesChanged();
				}
			}
		}
		public int Plus2X
		{
			get => electrodes.Plus2X;
			set
			{
				if (electrodes.Plus2X != value)
				{
					electrodes.Plus2X = value;
					NotifyChange(() => Plus2X);
					MarkElectrodesChanged();
				}
			}
		}
		public int Plus2Y
		{
			get => electrodes.Plus2Y;
			set
			{
				if (electrodes.Plus2Y != value)
				{
					electrodes.Plus2Y = value;
					NotifyChange(() => Plus2Y);
					MarkElectrodesChanged();
				}
			}
		}

		public List<FOISItem> FOISItems { get; private set; }
		public ListCollectionView FOISItemsView { get; private set; }
		private int _fois;
		/// <summary>
		/// _fois is the position of the chosen item in FOISItems, and that index is what gets saved
		/// as session.FOIS; choosing the fourth item stores 3.
		/// </summary>
		public FOISItem FOISItem
		{
			get => FOISItems[_fois];
			set
			{
				var fois = FOISItems.IndexOf(value);
				if (_fois != fois)
				{
					_fois = fois;
					NotifyChange(() => FOISItem);
					NotifyChange(() => CanSave);
				}
			}
		}

		public int SessionNumber
		{
			get => _sessionNumber;
			set
			{
				if (_sessionNumber != value)
				{
					_sessionNumber = value;
					NotifyChange(() => SessionNumber);
					NotifyChange(() => CanSave);
				}
			}
		}
		public string Date => session.Date.ToShortDateString();
		public string StartTime => session.Date.ToShortTimeString();
		public string TherapistName => session.Therapist?.Name;
		
		public ConditionViewModel Condition
		{
			get => _condition;
			set
			{
				// Compared by reference, so choosing a different instance counts as a change here
				// even if it has the same Id; CanSave itself compares Ids.
				if (!ReferenceEquals(_condition, value))
				{
					_condition = value;
					NotifyChange(() => Condition);
					NotifyChange(() => CanSave);
				}
			}
		}
		public PainTypeViewModel PainType
		{
			get => _painType;
			set
			{
				if (!ReferenceEquals(_painType, value))
				{
					_painType = value;
					NotifyChange(() => PainType);
					NotifyChange(() => CanSave);
				}
			}
		}
		public string Comments
		{
			get => _comments;
			set
			{
				if (_comments != value)
				{
					_comments = value;
					NotifyChange(() => Comments);
					NotifyChange(() => CanSave);
				}
			}
		}
		public bool IsNew
		{
			get => _isNew;
			set
			{
				if (_isNew != value)
				{
					_isNew = value;
					NotifyChange(() => IsNew);
					NotifyChange(() => CanSave);
					// ElectrodesDisabled is derived from IsNew, so it has to be re-raised here.
					NotifyChange(() => ElectrodesDisabled);
				}
			}
		}

		/// <summary>
		/// Electrodes can be edited only for a new session whose protocol is not one of the five
		/// listed in IsNotRalveTro. This IsRalveTro depends on the protocol, not on the
		/// application-wide FrameworkApplication.IsRalveTro.
		/// </summary>
		public bool ElectrodesDisabled => !IsNew || IsRalveTro;
		public bool IsRalveTro => !IsNotRalveTro;
		public bool IsNotRalveTro
		{
			get
			{
				return Protocol != ProtocolType.OpenDisplay &&
					Protocol != ProtocolType.WorkRestTraining &&
					Protocol != ProtocolType.TemplateTraining &&
					Protocol != ProtocolType.WorkRestAssessment &&
					Protocol != ProtocolType.Ets;
			}
		}
		/// <summary>
		/// FOIS can be picked only when the application-wide flag is on and the protocol is outside
		/// that list; IsFOISNotSelectable covers the case where the flag is on and the protocol is
		/// in the list.
		/// </summary>
		public bool IsFOISSelectable => FrameworkApplication.IsRalveTro && !IsRalveTro;
		public bool IsFOISNotSelectable => FrameworkApplication.IsRalveTro && IsRalveTro;

		/// <summary>
		/// CanSave checks these same ranges by hand, so any change to a range must be made in both
		/// places.
		/// </summary>
		[Required]
		[Range(1, 100)]
		public int? QualityOfLifeFactor
		{
			get => _qualityOfLifeFactor;
			set
			{
				if (_qualityOfLifeFactor != value)
				{
					_qualityOfLifeFactor = value;
					NotifyChange(() => QualityOfLifeFactor);
					NotifyChange(() => CanSave);
				}
			}
		}
		[Required]
		[Range(0, 30000)]
		public double? Force
		{
			get => _force;
			set
			{
				if (_force != value)
				{
					_force = value;
					NotifyChange(() => Force);
					NotifyChange(() => CanSave);
				}
			}
		}
		[Required]
		[Range(0, 360)]
		public double? Angle
		{
			get => _angle;
			set
			{
				if (_angle != value)
				{
					_angle = value;
					NotifyChange(() => Angle);
					NotifyChange(() => CanSave);
				}
			}
		}
		public int AttachmentCount
		{
			get
			{
				if (this.session.Attachments != null)
				{
					return this.session.Attachments.Count();
				}
				return 0;
			}
		}
		public ProtocolType Protocol => this.session.Protocol;
		public Session Session => this.session;

		public GraphViewModel Graph { get; private set; }
		public Options Options => App.Options;
		/// <summary>
		/// Only device sessions have a program name; every other session type gets null.
		/// </summary>
		public string Program
		{
			get
			{
				if (!(this.session is DeviceSession deviceSession))
				{
					return null;
				}
				return DeviceHelper.GetProgramName((ClinicalMode)deviceSession.ClinicalMode, deviceSession.Program);
			}
		}
		public bool IsAssessment => Protocol == ProtocolType.WorkRestAssessment;
		public bool IsAssessmentAndRalveTro => IsAssessment && FrameworkApplication.IsRalveTro;
		public bool IsAssessmentAndNotRalveTro => IsAssessment && !FrameworkApplication.IsRalveTro;
		/// <summary>
		/// In kilogram mode the stored pounds are converted back on every get, so the value shown
		/// is only as exact as the two int conversions. The setter raises notifications even when
		/// the value is unchanged.
		/// </summary>
		public int Weight
		{
			get
			{
				if (Options.WeightUnits == WeightUnits.Lbs)
				{
					return _weightLbs;
				}
				return MathHelper.LbsToKg(_weightLbs);
			}
			set
			{
				if (Options.WeightUnits == WeightUnits.Lbs)
				{
					_weightLbs = value;
				}
				else
				{
					_weightLbs = MathHelper.KgToLbs(value);
				}
				NotifyChange(() => Weight);
				NotifyChange(() => CanSave);
			}
		}
		public string Device => this.session.Device;
		public ObservableCollection<ConditionViewModel> Conditions => App.Conditions;
		public ObservableCollection<PainTypeViewModel> PainTypes => App.PainTypes;
		public ObservableCollection<Patient> Patients { get; private set; }
		public Patient Patient
		{
			get => _patient;
			set
			{
				if (!ReferenceEquals(_patient, value))
				{
					_patient = value;
					// Choosing the session's own patient restores the stored number. Choosing any
					// other patient takes the next free number for that patient, which also
					// changes SessionNumber and so the dirty check.
					if (Patient.Id == session.PatientId)
					{
						SessionNumber = session.Number;
					}
					else
					{
						SessionNumber = sessionRepo.GetNextSessionNumber(Patient.Id);
					}
					NotifyChange(() => Patient);
					NotifyChange(() => CanSave);
				}
			}
		}
		/// <summary>
		/// Works in two stages. A validity gate returns false if no condition is chosen, or if a
		/// work/rest score is missing or out of range. After that comes a dirty check: it returns
		/// true if the session is new or electrodes were touched, or if any edited value differs
		/// from the session. For example, with valid input, changing Comments from "a" to "b" gives
		/// true.
		/// </summary>
		public bool CanSave
		{
			get
			{
				if (Condition == null)
				{
					return false;
				}
				if (session is WorkRestSession)
				{
					// The empty branch means all three scores are present and in range; any other
					// combination falls to the else branch and blocks saving.
					if (!(QualityOfLifeFactor == null || QualityOfLifeFactor < 1 || QualityOfLifeFactor > 100) &&
						!(Force == null || Force < 0 || Force > 30000) &&
						!(Angle == null || Angle < 0 || Angle > 360)) { }
					else
					{
						return false;
					}
				}
				if (electrodesChanged ||
					IsNew)
				{
					return true;
				}
				if (Comments != session.Comments ||
					SessionNumber != session.Number ||
					Patient.Id != session.PatientId)
				{
					return true;
				}
				// Condition and pain type are compared by Id against the stored Ids.
				if (Condition == null && session.ConditionId != 0 ||
					(Condition != null && Condition.Id != session.ConditionId ||
					PainType != null && PainType.Id != session.PainTypeId ||
					PainType == null && session.PainTypeId != 0))
				{
					return true;
				}
				if (session is WorkRestSession wrSession)
				{
					if (QualityOfLifeFactor == wrSession.QualityOfLifeFactor &&
						Force == wrSession.Force &&
						Angle == wrSession.Angle) { }
					else
					{
						return true;
					}
				}
				// Weight is compared in the stored pound unit and FOIS by index, so a kilogram
				// display does not cause a false difference.
				if (_weightLbs != session.PatientWeight ||
					_fois != session.FOIS)
				{
					return true;
				}
				return false;
			}
		}
		public bool CanViewGraph => session.Graph != null;

		public ReviewSessionViewModel(Session session, bool closeToDatabase = true)
		{
			if (session == null)
			{
				throw new ArgumentNullException(nameof(session));
			}
			// Seven fixed items whose list position is the stored FOIS value; reordering them
			// would change how saved values are read.
			FOISItems = new List<FOISItem>
			{
				new FOISItem
				{
					Name = "FOIS1",
					Group = "FOISTitle1",
				},
				new FOISItem{
					Name = "FOIS2",
					Group = "FOISTitle1",
				},
				new FOISItem{
					Name = "FOIS3",
					Group = "FOISTitle1",
				},
				new FOISItem{
					Name = "FOIS4",
					Group = "FOISTitle2",
				},
				new FOISItem{
					Name = "FOIS5",
					Group = "FOISTitle2",
				},
				new FOISItem{
					Name = "FOIS6",
					Group = "FOISTitle2",
				},
				new FOISItem{
					Name = "FOIS7",
					Group = "FOISTitle2",
				},
			};
			FOISItemsView = new ListCollectionView(FOISItems);
			// Groups the view by each item's Group text, giving two headed groups of three and
			// four items.
			FOISItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
			this.session = session;
			this.closeToDatabase = closeToDatabase;
			Patients = new ObservableCollection<Patient>(patientRepo.GetAll());

			// The related data is written onto the caller's own session object, so later uses of
			// that object see it already filled.
			if (session.Therapist == null)
			{
				session.Therapist = userRepo.GetById(session.TherapistId);
			}
			if (session.Attachments == null)
			{
				session.Attachments = attachmentRepo.GetAllForSession(session).ToArray();
			}
			if (session.Graph == null)
			{
				session.Graph = graphRepo.GetById(session.GraphId);
			}
			// Stored electrode positions are looked up only when the application-wide flag is set;
			// otherwise a default placement tied to this session is created.
			if (FrameworkApplication.IsRalveTro)
			{
				electrodes = elecRepo.GetForSession(session);
			}
			if (electrodes == null)
			{
				electrodes = new ElectrodePlacement
				{
					SessionId = session.Id,
				};
				electrodes.SetupDefaultPositions();
			}
			// Single throws if the session's patient is missing from the list or appears twice.
			// Going through the Patient setter takes the equal-Id branch, so the number is kept.
			Patient = session.Patient = Patients.Single(p => p.Id == session.PatientId);
			SessionNumber = session.Number;
			Comments = session.Comments;
			// SingleOrDefault gives null for an unknown condition, and CanSave then stays false
			// until the user picks one.
			Condition = Conditions.SingleOrDefault(c => c.Id == session.ConditionId);
			PainType = PainTypes.SingleOrDefault(p => p.Id == session.PainTypeId);
			if (session is WorkRestSession wrSession)
			{
				QualityOfLifeFactor = wrSession.QualityOfLifeFactor;
				Force = wrSession.Force;
				Angle = wrSession.Angle;
			}
			// These are assigned to the fields directly, so no change notification is raised for
			// them during construction.
			_weightLbs = session.PatientWeight;
			_fois = session.FOIS;
			if (session.Graph != null)
			{
				Graph = new GraphViewModel(session.Graph, this)
				{
					OwnerInfo = nameof(ReviewSessionViewModel),
				};
				Graph.HasMoreChannels = session.HasTwoChannels;
				Graph.SetSettings(session.Graph.Settings);
				// The first matching case wins, so if one session type derives from another listed
				// type, the case order decides which units are used.
				switch (session)
				{
					case SimplexSession sSession:
						Graph.Channel1.ValueUnit = sSession.Unit;
						Graph.Channel2.ValueUnit = sSession.Unit;
						break;
					case OpenDisplaySession odSession:
						Graph.Channel1.ValueUnit = odSession.Channel1.Unit;
						Graph.Channel2.ValueUnit = odSession.Channel2.Unit;
						break;
					case TemplatesSession tSession:
						Graph.Channel1.ValueUnit = ((OpenDisplayChannel)tSession.Channel1).Unit;
						Graph.Channel2.ValueUnit = ((OpenDisplayChannel)tSession.Channel2).Unit;
						break;
					case WorkRestSession workRestSession:
						Graph.Channel1.ValueUnit = workRestSession.Channel1.Unit;
						Graph.Channel2.ValueUnit = workRestSession.Channel2.Unit;
						break;
					case DeviceSession dSession:
						Graph.Channel1.ValueUnit = dSession.Channel1.Unit;
						Graph.Channel2.ValueUnit = dSession.Channel2.Unit;
						break;
					case EtsSession eSession:
						Graph.Channel1.ValueUnit = ((OpenDisplayChannel)eSession.Channel1).Unit;
						Graph.Channel2.ValueUnit = ((OpenDisplayChannel)eSession.Channel2).Unit;
						break;
					case RalveTroSession vsSession:
						Graph.Channel1.ValueUnit = vsSession.Channel1.Unit;
						Graph.Channel2.ValueUnit = vsSession.Channel2.Unit;
						break;
				}
				// Called after the settings and units are set, so the first rescale uses them.
				Graph.InitialRescale();
			}
			else
			{
				// Used when the session has no stored graph, so the members of Graph that are used
				// unguarded still have an object to act on.
				Graph = new EmptyGraphViewModel();
			}
		}

		public override void Activate()
		{
			if (App.NewFeatures)
			{
				// With NewFeatures on, statistics are recomputed from the current graph on every
				// activation.
				session.NewCalculateStatistics(Graph.GetGraph());
			}
			if (reviewGraphViewModel != null)
			{
				// Returning from the graph screen replaces the local markers and indicators with
				// the ones edited there, then refreshes artifacts to match.
				Graph.Markers.Clear();
				Graph.Indicators.Clear();
				foreach (var m in reviewGraphViewModel.Graph.Markers)
				{
					Graph.AddMarker(m);
				}
				foreach (var i in reviewGraphViewModel.Graph.Indicators)
				{
					Graph.Indicators.Add(i);
				}
				Graph.RefreshArtifacts();
				reviewGraphViewModel = null;
			}
		}
		public override void Deactivate()
		{
			var graph = session.Graph;
			if (graph != null && Graph != null)
			{
				// The settings are always copied onto the model, but they are stored only for a
				// graph that already has a database Id.
				graph.Settings = Graph.GetSettings();
				if (graph.Id != 0)
				{
					graphRepo.UpdateSettings(graph.Id, graph.Settings);
				}
			}
		}
		public override bool CanClose()
		{
			// Because CanSave is also true for a new session or edited electrodes, those cases
			// also prompt before closing.
			return !CanSave || Show.Confirmation("ConfirmAbortSession");
		}

		public void Save()
		{
			if (session is WorkRestSession wrSession)
			{
				// Missing values are replaced and out-of-range values clamped; for example, a
				// Force of null becomes 0 and a QualityOfLifeFactor of 150 becomes 100.
				wrSession.QualityOfLifeFactor = MathHelper.Clamp(QualityOfLifeFactor ?? 1, 1, 100);
				wrSession.Force = MathHelper.Clamp(Force ?? 0, 0, 30000);
				wrSession.Angle = MathHelper.Clamp(Angle ?? 0, 0, 360);
			}
			session.PatientWeight = _weightLbs;
			session.FOIS = _fois;
			// A condition with Id 0 was typed in rather than picked. An existing condition with
			// the same name is reused; otherwise the new one is stored and added to the shared
			// list. This must happen before ConditionId is read below.
			if (Condition != null && Condition.Id == 0)
			{
				var identical = Conditions.FindIdentical(Condition.Name);
				if (identical == null)
				{
					conditionRepo.Add(Condition.Condition);
					Conditions.Add(Condition);
				}
				else
				{
					Condition = identical;
				}
			}
			session.Number = SessionNumber;
			session.Comments = Comments;
			session.ConditionId = Condition == null ? 0 : Condition.Id;
			session.PainTypeId = PainType == null ? 0 : PainType.Id;
			session.PatientId = Patient == null ? 0 : Patient.Id;
			if (IsNew)
			{
				sessionRepo.Add(session);
			}
			else
			{
				sessionRepo.Update(session);
			}
			// Runs after the session is added or updated, so SessionId takes the Id the session
			// has after that call.
			if (FrameworkApplication.IsRalveTro && electrodesChanged)
			{
				electrodes.SessionId = session.Id;
				electrodes.SessionType = Database.GetSessionType(session);
				if (electrodes.Id == 0)
				{
					elecRepo.Add(electrodes);
				}
				else
				{
					elecRepo.Update(electrodes);
				}
			}
			// A graph with no Id yet is linked to the session's graph Id before its markers and
			// indicators are saved.
			if (Graph.GraphId == 0)
			{
				Graph.GraphId = session.GraphId;
				Graph.SaveAllMarkers();
				Graph.SaveAllIndicators();
			}
			foreach (var attachment in session.Attachments)
			{
				// Only attachments that have not been stored yet (Id 0) are added, each linked to
				// this session.
				if (attachment.Id == 0)
				{
					attachment.SessionId = session.Id;
					attachmentRepo.Add(attachment);
				}
			}
			// With the flags reset and the session now holding the edited values, CanSave becomes
			// false.
			IsNew = false;
			electrodesChanged = false;
			NotifyChange(() => CanSave);
		}

		public void ViewGraph()
		{
			// The current markers, indicators and scales are copied onto the model so the graph
			// screen starts from what is shown here. Activate copies them back when this screen
			// returns.
			session.Graph.Markers = Graph.Markers.ToArray();
			session.Graph.Indicators = Graph.Indicators.Select(i => i.GraphIndicator).ToArray();
			reviewGraphViewModel = new ReviewGraphViewModel(session, Graph.GetSettings());
			reviewGraphViewModel.Graph.ScaleX = Graph.ScaleX;
			reviewGraphViewModel.Graph.ScaleY = Graph.ScaleY;
			reviewGraphViewModel.Graph.ScaleY2 = Graph.ScaleY2;
			Show.Screen(reviewGraphViewModel, false);
		}
		public void ViewAttachments()
		{
			Show.Window(new AttachmentsViewModel(session));
			// Notifies after Show.Window returns, so the count shows attachments added in that
			// window.
			NotifyChange(() => AttachmentCount);
		}
		public void Export()
		{
			var path = Show.SaveFileDialog(ExportHelper.GetDefaultSessionFileName(session), ".csv", "CSV Files|*.csv");
			// A null path means the dialog was cancelled. The file opened afterwards is the path
			// ExportSession returns, which may differ from the one chosen.
			if (path != null)
			{
				var realPath = ExportHelper.ExportSession(session, path, Graph);
				Show.Notice("SessionExported");
				ProcessHelper.OpenFile(realPath);
			}
		}

		public void PrintSession()
		{
			PrintHelper.PrintSession(session);
		}
		public void PrintGraph()
		{
			var doc = new GraphDocument(session, Graph);
			PrintHelper.PrintGraph(doc, session.Protocol.ToString());
		}
		public void SaveGraph()
		{
			var title = $"{session.Patient.FullName} - {session.Number}";
			// Spaces in the patient's name become underscores; for a patient "First Last" with
			// session number 3, the suggested file is First_Last_3.jpg.
			var path = Show.SaveFileDialog($"{session.Patient.FullName.Replace(' ', '_')}_{session.Number}.jpg", ".jpg", "");
			if (path != null)
			{
				using (var fs = File.Create(path))
				{
					Graph.SaveGraphTo(fs, title);
				}
			}
		}
		public void RecalculateStatistics()
		{
			if (App.NewFeatures && Graph != null)
			{
				Session.NewCalculateStatistics(Graph.GetGraph());
				var actual = session;
				// The object keeps the same reference, so raising Session twice, first with null
				// and then with the session, makes bindings re-read the recomputed statistics.
				session = null;
				NotifyChange(() => Session);
				session = actual;
				NotifyChange(() => Session);
			}
		}

		public override void Close()
		{
			// When opened from the database flow, closing goes to the patients screen instead of
			// the normal close.
			if (closeToDatabase)
			{
				Show.Screen(new PatientsViewModel(), false);
			}
			else
			{
				base.Close();
			}
		}
		protected override string GetScreenName()
		{
			// Gives an empty name when no patient is attached.
			if (session != null && session.Patient != null)
			{
				return $"{session.Patient.FullName} {session.Number}";
			}
			return "";
		}
	}
}
