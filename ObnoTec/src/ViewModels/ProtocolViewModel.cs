/*
 * Lets the therapist pick a patient and a condition, shows the patient's next session number, and
 * opens the screen for each protocol. Each launch method runs its guards first (EMG device,
 * condition chosen, device support, or two connected devices), then CreateSession builds a session
 * stamped with patient, therapist, device, date and condition. The patient is kept in App.Patient,
 * which other screens share, and setting it refreshes the session number and default condition
 * through UpdateFieldsFromPatient. StartMirror runs a chain of checks before it launches a
 * companion process aimed at the local publisher port, and it records that process's id in
 * App.MirrorProcessId.
 */
#pragma warning disable CA1711

using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using ObnoTec.ViewModels.Checklists;
using ObnoTec.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ObnoTec.MirrorReleaseRunnerLib;

namespace ObnoTec.ViewModels
{
	public class ProtocolViewModel : ScreenViewModel
	{
		private ConditionViewModel _condition;

		private ChecklistViewModel _checklist;

		private LevelsViewModel _levels;

		private int _sessionNumber;

		/// <summary>
		/// The three repositories are fetched from Repository once, when the view model is
		/// constructed.
		/// </summary>
		private IPatientRepository patientRepo = Repository.Get<IPatientRepository>();

		private ISessionRepository sessionRepo = Repository.Get<ISessionRepository>();

		private IConditionRepository conditionRepo = Repository.Get<IConditionRepository>();

		/// <summary>
		/// A null value or the sentinel entry with Id -1 opens the new-patient screen and leaves
		/// App.Patient unchanged. A real patient is stored globally, announced, and then used to
		/// refresh the session number and condition.
		/// </summary>
		public Patient Patient
		{
			get
			{
				return App.Patient;
			}
			set
			{
				if (!ReferenceEquals(App.Patient, value))
				{
					if (value is null || value.Id == -1)
					{
						Show.Screen(new EditPatientViewModel(null));
						return;
					}
					App.Patient = value;
					NotifyChange(() => Patient);
					UpdateFieldsFromPatient();
				}
			}
		}

		public ConditionViewModel Condition
		{
			get
			{
				return _condition;
			}
			set
			{
				if (!ReferenceEquals(_condition, value))
				{
					_condition = value;
					NotifyChange(() => Condition);
				}
			}
		}

		public ChecklistViewModel Checklist
		{
			get
			{
				return _checklist;
			}
			set
			{
				if (!ReferenceEquals(_checklist, value))
				{
					_checklist = value;
					NotifyChange(() => Checklist);
				}
			}
		}

		public LevelsViewModel Levels
		{
			get
			{
				return _levels;
			}
			set
			{
				if (!ReferenceEquals(_levels, value))
				{
					_levels = value;
					NotifyChange(() => Levels);
				}
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<ConditionViewModel> Conditions
		{
			get
			{
				return App.Conditions;
			}
		}

		/// <summary>
		/// Holds the repository's patients followed by one sentinel entry with Id -1 and the
		/// "[Add]..." label, which the Patient setter treats as a request to add a patient.
		/// </summary>
		public IEnumerable<Patient> Patients { get; private set; }

		public DeviceManager Manager
		{
			get
			{
				return App.DeviceManager;
			}
		}

		public int SessionNumber
		{
			get
			{
				return _sessionNumber;
			}
			set
			{
				if (_sessionNumber != value)
				{
					_sessionNumber = value;
					NotifyChange(() => SessionNumber);
				}
			}
		}

		public ProtocolViewModel()
		{
        var list = patientRepo.GetAll().ToList();
        list.Add(new Patient
        {
            Id = -1,
            FirstName = Translate.String("[Add]...")
        });
			Patients = list;
			// Rebinds the current patient to the instance with the same Id in the new list, so the
			// setter's reference check sees a change. If that patient is no longer listed, the
			// null result routes to the new-patient screen. If no patient is set, nothing happens.
			Patient = Patient is null ? null : Patients.SingleOrDefault(p => p.Id == Patient.Id);
		}

		public override void Activate()
		{
        // The handler stops the timer after its first run, so the refresh happens once, about 500
        // ms after activation. System.Timers.Timer raises Elapsed on a thread-pool thread, not on
        // the UI thread.
        var timer = new System.Timers.Timer();
        var uiContext = System.Threading.SynchronizationContext.Current;
        timer.Interval = 500;
        timer.Start();
        timer.Elapsed += (s, e) =>
		{
            timer.Stop();
            if (uiContext is null)
                UpdateFieldsFromPatient();
            else
                uiContext.Post(_ => UpdateFieldsFromPatient(), null);
        };
		}

		public override void Close()
		{
			Show.MainWindow.Close();
		}

		public void Logout()
		{
			ProcessHelper.RestartApplication();
		}

		public void PatientDatabase()
		{
			Show.Screen(new PatientsViewModel());
		}

		public void OpenDisplay()
		{
			if (App.EnsureEmgDevice() && EnsurePatientSelected() && EnsureConditionSelected())
			{
				// Both thresholds start enabled and take the device's current Threshold1 and
				// Threshold2 values.
				Show.Screen(new OpenDisplayViewModel(CreateSession<OpenDisplaySession>(ProtocolType.OpenDisplay), new SessionSettings
				{
					IsThreshold1Enabled = true,
					IsThreshold2Enabled = true,
					Threshold1 = Manager.Device.Threshold1,
					Threshold2 = Manager.Device.Threshold2
				}));
			}
		}

		public void DeviceControlled()
		{
			// This protocol skips the EMG-device check and instead needs a connected device that
			// reports SupportsDeviceControlled.
			if (EnsureSupportingDeviceControlled() && EnsurePatientSelected() && EnsureConditionSelected())
			{
				Show.Screen(new DeviceControlledViewModel(CreateSession<DeviceSession>(ProtocolType.DeviceControlledEmg)));
			}
		}

		public void TemplateTraining()
		{
			if (App.EnsureEmgDevice() && EnsurePatientSelected() && EnsureConditionSelected())
			{
				Show.Screen(new SessionSettingsViewModel(CreateSession<TemplatesSession>(ProtocolType.TemplateTraining)));
			}
		}

		public void WorkRestAssessment()
		{
			if (App.EnsureEmgDevice() && EnsurePatientSelected() && EnsureConditionSelected())
			{
				Show.Screen(new SessionSettingsViewModel(CreateSession<WorkRestSession>(ProtocolType.WorkRestAssessment)));
			}
		}

		public void WorkRestTraining()
		{
			if (App.EnsureEmgDevice() && EnsurePatientSelected() && EnsureConditionSelected())
			{
				// Uses the same session type as the assessment; only the ProtocolType value tells
				// the two apart.
				Show.Screen(new SessionSettingsViewModel(CreateSession<WorkRestSession>(ProtocolType.WorkRestTraining)));
			}
		}

		public void DualSession()
		{
			// Counts every connected device in the manager and does not require a condition.
			if (App.DeviceManager.Devices.Where(d => d.IsConnected).Count() >= 2)
				Show.Screen(new DualViewModel());
			else
				ObnoTec.Framework.Show.Warning("You need 2 devices connected to run this session");
		}

		public void ShowAllGames()
		{
			if (App.EnsureEmgDevice() && EnsureConditionSelected())
			{
				// No session is created here; the game list receives only the patient.
				Show.Screen(new GameListViewModel(Patient));
			}
		}

		public void StartMirror()
		{
			// Refuses to start if the stored id still matches any running process id.
			if (App.MirrorProcessId is int id && Process.GetProcesses().Any(p => p.Id == id))
			{
				//Already started.
				Show.Error("MirrorAlreadyStarted");
				return;
			}

			// Clears a stale id first, so any check that fails below leaves no id recorded.
			App.MirrorProcessId = null;

			// The device must be a connected Bluetooth device, because its name selects which
			// release runs and whether one exists.
			if (!Manager.Device.IsConnected || Manager.ConnectedDevice is not BaseBluetoothDevice device)
			{
				Show.Error("DeviceNotConnected");
				return;
			}

			if (string.IsNullOrEmpty(App.Config.MirrorReleaseBaseDir))
			{
				Show.Error("MirrorDirNotSet");
				return;
			}

			if (!MirrorReleaseRunner.IsMirrorSupportedForDevice(device.GetName()))
			{
				Show.Error("MirrorNotSupported");
				return;
			}

			// The release file must exist under the configured base directory at the path the
			// runner derives from the device name.
			if (!File.Exists(Path.Combine(
				App.Config.MirrorReleaseBaseDir,
				MirrorReleaseRunner.GetMirrorReleaseRelativePath(device.GetName())
			))) {
				Show.Error("MirrorNotAvailable");
				return;
			}

			// Run the corresponding release
			App.MirrorProcessId = MirrorReleaseRunner.StartMirrorRelease(
				App.Config.MirrorReleaseBaseDir,
				device.GetName(),
				"127.0.0.1",
				App.ZmqPublisherPort
			);
		}

		public void ConnectToDevice(BaseBluetoothDevice device)
		{
			Manager.ConnectToDevice(device);
		}

		public void DisconnectFromDevice()
		{
			Manager.DisconnectFromDevice();
		}

		public void ConnectSimulator()
		{
			// The simulator reads its two channels from App.GetEmg1 and App.GetEmg2 and gets a
			// token that can never be cancelled.
			Manager.ConnectToDevice(new MouseDevice(new Func<double>(App.GetEmg1), new Func<double>(App.GetEmg2), default(System.Threading.CancellationToken), 16.0));
		}

		public void DisconnectSimulator()
		{
			Manager.DisconnectFromDevice();
		}

		protected override string GetScreenName()
		{
			return Translate.String("ProtocolSelection");
		}

		private void UpdateFieldsFromPatient()
		{
			if (sessionRepo != null && Patient != null)
			{
				// Condition preference: first the patient's default condition from the session
				// repository unless it is the None entry, then App.Options.DefaultConditionId,
				// then the None entry. SingleOrDefault throws if any lookup finds more than one
				// match.
				SessionNumber = sessionRepo.GetNextSessionNumber(Patient.Id);
				if (Conditions != null)
				{
					var defaultConditionId = sessionRepo.GetDefaultConditionId(Patient.Id);
					var patientCondition = Conditions.SingleOrDefault(c => c.Id == defaultConditionId && !c.Condition.IsNone);
					var optionsCondition = Conditions.SingleOrDefault(c => c.Id == App.Options.DefaultConditionId);
					var noneCondition = Conditions.SingleOrDefault(c => c.Condition.IsNone);
					Condition = patientCondition ?? optionsCondition ?? noneCondition;
				}
			}
		}

		private bool EnsureSupportingDeviceControlled()
		{
			if (Manager.Device.IsConnected && Manager.Device.SupportsDeviceControlled)
			{
				return true;
			}
			Show.Warning("WorksOnlyForMyoPlus2And4");
			return false;
		}

		private bool EnsureConditionSelected()
		{
			if (Condition is not null && !Condition.Condition.IsNone)
			{
				return true;
			}
			Show.Warning("PleaseSelectCondition");
			// Besides the warning, moves keyboard focus to the condition field when the bound view
			// is a ProtocolView.
			if (boundView is ProtocolView protocolView)
			{
				protocolView.FocusCondition();
			}
			return false;
		}

		private bool EnsurePatientSelected()
		{
			if (Patient is not null)
			{
				return true;
			}
			Show.Screen(new EditPatientViewModel(null));
			return false;
		}

		private T CreateSession<T>(ProtocolType protocol) where T : Session, new()
		{
			// If a condition has been selected but not exist yet in database, we create it
			if (Condition != null && Condition.Id == 0)
			{
				var foundCondition = App.Conditions.FindIdentical(Condition.Name);
				if (foundCondition is null)
				{
					conditionRepo.Add(Condition.Condition);
					App.Conditions.Add(Condition);
				}
				else
				{
					Condition = foundCondition;
				}
			}

			// Number is the value shown on screen, so the user may have edited it.
			var session = new T
			{
				Number = SessionNumber,
				Patient = Patient,
				PatientId = Patient.Id,
				Device = Manager.Device.Name,
				Date = DateTime.Now,
				ConditionId = Condition?.Id ?? 0,
				Protocol = protocol,
				Therapist = App.User,
				TherapistId = App.User.Id
			};

			// When the device is in SimplexPro pressure mode on a channel, that channel's unit
			// becomes mmHg. Template sessions expose their channels only through a cast to
			// OpenDisplayChannel.
			if (session is OpenDisplaySession opnDispSession)
			{
				if (Manager.Device.IsPressureModeOfSimplexProOnChannelA)
				{
					opnDispSession.Channel1.Unit = "mmHg";
				}
				if (Manager.Device.IsPressureModeOfSimplexProOnChannelB)
				{
					opnDispSession.Channel2.Unit = "mmHg";
				}
			}
			else if (session is TemplatesSession tempSession)
			{
				if (Manager.Device.IsPressureModeOfSimplexProOnChannelA)
				{
					((OpenDisplayChannel)tempSession.Channel1).Unit = "mmHg";
				}
				if (Manager.Device.IsPressureModeOfSimplexProOnChannelB)
				{
					((OpenDisplayChannel)tempSession.Channel2).Unit = "mmHg";
				}
			}
			else if (session is WorkRestSession workRestSession)
			{
				if (Manager.Device.IsPressureModeOfSimplexProOnChannelA)
				{
					workRestSession.Channel1.Unit = "mmHg";
				}
				if (Manager.Device.IsPressureModeOfSimplexProOnChannelB)
				{
					workRestSession.Channel2.Unit = "mmHg";
				}
			}
			return session;
		}
	}
}
