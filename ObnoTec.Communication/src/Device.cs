/*
 * Observable model of the connected device, which protocol code fills with decoded identity,
 * settings, live EMG and stimulation values, and counters. Derived read-only properties are
 * announced again whenever the field they depend on changes. Connection drives IsConnected, Type
 * drives Name and the channel properties, Flags drives the two Supports properties, and
 * ClinicalMode or Program drive IsCustomMode. The Invoke methods pass samples, packets and debug
 * text to subscribers through Execute.OnUIThread. The Download methods swap the active
 * StatisticsCollector until their disposer restores the inactive one, and Reset returns identity
 * and live values to a starting state for a new connection.
 */
namespace ObnoTec.Communication
{
	using ObnoTec.Communication.Protocols;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// State of the connected device as its protocol decodes it (DeviceManager.Device). Every property
	/// raises PropertyChanged under its own name; the events run on the UI thread.
	/// </summary>
	public class Device : NotifyPropertyChanged
	{
		#region Connection
		private IConnection _connection;
		/// <summary>
		/// IsConnected is computed from Connection, so it is announced here by hand, and only when
		/// SetField reports a real change; setting the same connection twice raises nothing.
		/// </summary>
		public IConnection Connection { get => _connection; set { if (SetField(ref _connection, value, nameof(Connection))) NotifyChange(nameof(IsConnected)); } }

		private Protocol _protocol;
		/// <summary>
		/// The setter is private, so SwitchProtocol is the only way other code changes it.
		/// </summary>
		public Protocol Protocol { get => _protocol; private set => SetField(ref _protocol, value, nameof(Protocol)); }

		/// <summary>True while DeviceManager holds a connection to the device.</summary>
		public bool IsConnected => Connection != null;

		private string _name;
		public string Name { get => _name; set => SetField(ref _name, value, nameof(Name)); }

		private DateTime _lastSeen;
		public DateTime LastSeen { get => _lastSeen; set => SetField(ref _lastSeen, value, nameof(LastSeen)); }

		private DateTime _lastConnected;
		public DateTime LastConnected { get => _lastConnected; set => SetField(ref _lastConnected, value, nameof(LastConnected)); }
		#endregion

		#region Identity
		private DeviceType _type;
		public DeviceType Type
		{
			get => _type;
			set
			{
				// Name is overwritten each time Type actually changes, so a name set earlier is
				// replaced. For example, Type = MyoPlus4Pro sets Name to "MyoPlus4 Pro",
				// StimChannels to 4, and both HasTwoChannels and HasFourChannels to true.
				if (SetField(ref _type, value, nameof(Type)))
				{
					Name = DeviceTypeUtility.GetDeviceName(value);
					// These five read-only properties are computed from Type and would otherwise
					// never be announced.
					foreach (var name in new[] { nameof(IsSimplex), nameof(IsSimplexPro), nameof(HasTwoChannels), nameof(HasFourChannels), nameof(StimChannels) })
						NotifyChange(name);
				}
			}
		}

		private string _typeId;
		public string TypeId { get => _typeId; set => SetField(ref _typeId, value, nameof(TypeId)); }

		private bool _deviceTypeFromPacket;
		/// <summary>
		/// While this is true, DeviceTypeUtility.CheckDeviceType returns at once, so guessing from
		/// packets never overrides a type read from the device.
		/// </summary>
		public bool DeviceTypeFromPacket { get => _deviceTypeFromPacket; set => SetField(ref _deviceTypeFromPacket, value, nameof(DeviceTypeFromPacket)); }

		private int _deviceTypeCounter;
		/// <summary>
		/// CheckDeviceType counts this down on each packet that cannot name a type, and at 0 it
		/// falls back to MyoPlus2Pro. The value set by Reset is therefore how many such packets are
		/// tolerated first.
		/// </summary>
		public int DeviceTypeCounter { get => _deviceTypeCounter; set => SetField(ref _deviceTypeCounter, value, nameof(DeviceTypeCounter)); }

		private string _firmwareVersion;
		public string FirmwareVersion { get => _firmwareVersion; set => SetField(ref _firmwareVersion, value, nameof(FirmwareVersion)); }

		/// <summary>
		/// Covers both the current and the legacy Simplex type.
		/// </summary>
		public bool IsSimplex => Type == DeviceType.Simplex || Type == DeviceType.SimplexLegacy;
		public bool IsSimplexPro => Type == DeviceType.SimplexPro;
		/// <summary>
		/// Channel counts come from DeviceTypeUtility, which gives 2 for any type it does not list.
		/// Unknown therefore reads as two channels: HasTwoChannels is true, HasFourChannels is
		/// false and StimChannels is 2.
		/// </summary>
		public bool HasTwoChannels => DeviceTypeUtility.GetChannelCount(Type) >= 2;
		public bool HasFourChannels => DeviceTypeUtility.GetChannelCount(Type) >= 4;
		public int StimChannels => DeviceTypeUtility.GetChannelCount(Type);

		private DeviceFlags _flags;
		/// <summary>What the device reports it supports.</summary>
		public DeviceFlags Flags
		{
			get => _flags;
			set
			{
				// Both Supports properties test bits of Flags and are announced only when the
				// flags value changes.
				if (SetField(ref _flags, value, nameof(Flags)))
				{
					NotifyChange(nameof(SupportsDeviceControlled));
					NotifyChange(nameof(SupportsHomeReport));
				}
			}
		}
		public bool SupportsDeviceControlled => Flags.HasFlag(DeviceFlags.SupportsDeviceControlled);
		public bool SupportsHomeReport => Flags.HasFlag(DeviceFlags.SupportsHomeReport);

		private bool _isSendingHomeReport;
		public bool IsSendingHomeReport { get => _isSendingHomeReport; set => SetField(ref _isSendingHomeReport, value, nameof(IsSendingHomeReport)); }
		#endregion

		#region State
		private DeviceState _state;
		/// <summary>
		/// Reset sets this first, before it clears the identity fields.
		/// </summary>
		public DeviceState State { get => _state; set => SetField(ref _state, value, nameof(State)); }

		private DeviceMode _mode;
		public DeviceMode Mode { get => _mode; set => SetField(ref _mode, value, nameof(Mode)); }

		private EmgStim _emgStim;
		public EmgStim EmgStim { get => _emgStim; set => SetField(ref _emgStim, value, nameof(EmgStim)); }

		private WorkRest _workRest;
		public WorkRest WorkRest { get => _workRest; set => SetField(ref _workRest, value, nameof(WorkRest)); }

		private bool _isStarted;
		public bool IsStarted { get => _isStarted; set => SetField(ref _isStarted, value, nameof(IsStarted)); }

		private bool _isPaused;
		public bool IsPaused { get => _isPaused; set => SetField(ref _isPaused, value, nameof(IsPaused)); }

		private ClinicalMode _clinicalMode;
		/// <summary>
		/// ClinicalMode and Program together decide IsCustomMode, so a change to either one
		/// announces it.
		/// </summary>
		public ClinicalMode ClinicalMode { get => _clinicalMode; set { if (SetField(ref _clinicalMode, value, nameof(ClinicalMode))) NotifyChange(nameof(IsCustomMode)); } }

		private int _program;
		public int Program { get => _program; set { if (SetField(ref _program, value, nameof(Program))) NotifyChange(nameof(IsCustomMode)); } }

		private CurrentPhaseType _currentPhaseType;
		public CurrentPhaseType CurrentPhaseType { get => _currentPhaseType; set => SetField(ref _currentPhaseType, value, nameof(CurrentPhaseType)); }

		private EmgEtsStim _currentPhase;
		public EmgEtsStim CurrentPhase { get => _currentPhase; set => SetField(ref _currentPhase, value, nameof(CurrentPhase)); }

		private int _currentPhaseNumber;
		public int CurrentPhaseNumber { get => _currentPhaseNumber; set => SetField(ref _currentPhaseNumber, value, nameof(CurrentPhaseNumber)); }

		private PhaseType _settingsPhaseType;
		public PhaseType SettingsPhaseType { get => _settingsPhaseType; set => SetField(ref _settingsPhaseType, value, nameof(SettingsPhaseType)); }

		private SettingType _setting;
		public SettingType Setting { get => _setting; set => SetField(ref _setting, value, nameof(Setting)); }

		/// <summary>
		/// This property is read-only; its change notice comes from the ClinicalMode and Program
		/// setters.
		/// </summary>
		public bool IsCustomMode => DeviceHelper.IsCustomMode(ClinicalMode, Program);

		private bool _isLocked;
		public bool IsLocked { get => _isLocked; set => SetField(ref _isLocked, value, nameof(IsLocked)); }

		private bool _isLockedEmg;
		public bool IsLockedEmg { get => _isLockedEmg; set => SetField(ref _isLockedEmg, value, nameof(IsLockedEmg)); }

		private bool _isLockedStim;
		public bool IsLockedStim { get => _isLockedStim; set => SetField(ref _isLockedStim, value, nameof(IsLockedStim)); }

		private bool _isLockedStimProg;
		public bool IsLockedStimProg { get => _isLockedStimProg; set => SetField(ref _isLockedStimProg, value, nameof(IsLockedStimProg)); }

		private bool _isChannel2OnStim;
		public bool IsChannel2OnStim { get => _isChannel2OnStim; set => SetField(ref _isChannel2OnStim, value, nameof(IsChannel2OnStim)); }

		private AlternatingSynchronous _alternatingSynchronous;
		public AlternatingSynchronous AlternatingSynchronous { get => _alternatingSynchronous; set => SetField(ref _alternatingSynchronous, value, nameof(AlternatingSynchronous)); }

		private EmgStim _channel1Status, _channel2Status, _channel3Status, _channel4Status;
		public EmgStim Channel1Status { get => _channel1Status; set => SetField(ref _channel1Status, value, nameof(Channel1Status)); }
		public EmgStim Channel2Status { get => _channel2Status; set => SetField(ref _channel2Status, value, nameof(Channel2Status)); }
		public EmgStim Channel3Status { get => _channel3Status; set => SetField(ref _channel3Status, value, nameof(Channel3Status)); }
		public EmgStim Channel4Status { get => _channel4Status; set => SetField(ref _channel4Status, value, nameof(Channel4Status)); }
		#endregion

		#region EMG
		private double _channel1, _channel2;
		/// <summary>
		/// Live EMG values are zeroed by Reset; Reset leaves the EMG settings below untouched.
		/// </summary>
		public double Channel1 { get => _channel1; set => SetField(ref _channel1, value, nameof(Channel1)); }
		public double Channel2 { get => _channel2; set => SetField(ref _channel2, value, nameof(Channel2)); }

		private OnOff _channel2State;
		public OnOff Channel2State { get => _channel2State; set => SetField(ref _channel2State, value, nameof(Channel2State)); }

		private double _threshold1, _threshold2;
		public double Threshold1 { get => _threshold1; set => SetField(ref _threshold1, value, nameof(Threshold1)); }
		public double Threshold2 { get => _threshold2; set => SetField(ref _threshold2, value, nameof(Threshold2)); }

		private int _trials;
		public int Trials { get => _trials; set => SetField(ref _trials, value, nameof(Trials)); }

		private TimeSpan _workTime, _restTime, _time;
		public TimeSpan WorkTime { get => _workTime; set => SetField(ref _workTime, value, nameof(WorkTime)); }
		public TimeSpan RestTime { get => _restTime; set => SetField(ref _restTime, value, nameof(RestTime)); }
		public TimeSpan Time { get => _time; set => SetField(ref _time, value, nameof(Time)); }

		private WideNarrow _filter1, _filter2;
		public WideNarrow Filter1 { get => _filter1; set => SetField(ref _filter1, value, nameof(Filter1)); }
		public WideNarrow Filter2 { get => _filter2; set => SetField(ref _filter2, value, nameof(Filter2)); }

		private ThresholdRatio _thresholdRatio;
		public ThresholdRatio ThresholdRatio { get => _thresholdRatio; set => SetField(ref _thresholdRatio, value, nameof(ThresholdRatio)); }

		private AutoManual _thresholdType;
		public AutoManual ThresholdType { get => _thresholdType; set => SetField(ref _thresholdType, value, nameof(ThresholdType)); }

		private OnOff _feedbackInhibit;
		public OnOff FeedbackInhibit { get => _feedbackInhibit; set => SetField(ref _feedbackInhibit, value, nameof(FeedbackInhibit)); }

		private SoundMode _biofeedbackSound;
		public SoundMode BiofeedbackSound { get => _biofeedbackSound; set => SetField(ref _biofeedbackSound, value, nameof(BiofeedbackSound)); }

		private int _soundVolume, _soundForStim, _emgPerSecond;
		public int SoundVolume { get => _soundVolume; set => SetField(ref _soundVolume, value, nameof(SoundVolume)); }
		public int SoundForStim { get => _soundForStim; set => SetField(ref _soundForStim, value, nameof(SoundForStim)); }
		public int EmgPerSecond { get => _emgPerSecond; set => SetField(ref _emgPerSecond, value, nameof(EmgPerSecond)); }

		private bool _isPressureModeOfSimplexProOnChannelA, _isPressureModeOfSimplexProOnChannelB, _isPumpActive;
		public bool IsPressureModeOfSimplexProOnChannelA { get => _isPressureModeOfSimplexProOnChannelA; set => SetField(ref _isPressureModeOfSimplexProOnChannelA, value, nameof(IsPressureModeOfSimplexProOnChannelA)); }
		public bool IsPressureModeOfSimplexProOnChannelB { get => _isPressureModeOfSimplexProOnChannelB; set => SetField(ref _isPressureModeOfSimplexProOnChannelB, value, nameof(IsPressureModeOfSimplexProOnChannelB)); }
		public bool IsPumpActive { get => _isPumpActive; set => SetField(ref _isPumpActive, value, nameof(IsPumpActive)); }
		#endregion

		#region Stim
		private double _stim1, _stim2, _stim3, _stim4;
		/// <summary>
		/// Live stimulation values are zeroed by Reset together with Channel1 and Channel2.
		/// </summary>
		public double Stim1 { get => _stim1; set => SetField(ref _stim1, value, nameof(Stim1)); }
		public double Stim2 { get => _stim2; set => SetField(ref _stim2, value, nameof(Stim2)); }
		public double Stim3 { get => _stim3; set => SetField(ref _stim3, value, nameof(Stim3)); }
		public double Stim4 { get => _stim4; set => SetField(ref _stim4, value, nameof(Stim4)); }

		private int _stimRate, _stimWidth, _stimRateMin, _stimRateMax, _stimWidthMin, _stimWidthMax;
		public int StimRate { get => _stimRate; set => SetField(ref _stimRate, value, nameof(StimRate)); }
		public int StimWidth { get => _stimWidth; set => SetField(ref _stimWidth, value, nameof(StimWidth)); }
		public int StimRateMin { get => _stimRateMin; set => SetField(ref _stimRateMin, value, nameof(StimRateMin)); }
		public int StimRateMax { get => _stimRateMax; set => SetField(ref _stimRateMax, value, nameof(StimRateMax)); }
		public int StimWidthMin { get => _stimWidthMin; set => SetField(ref _stimWidthMin, value, nameof(StimWidthMin)); }
		public int StimWidthMax { get => _stimWidthMax; set => SetField(ref _stimWidthMax, value, nameof(StimWidthMax)); }

		private double _rampUp, _rampDown;
		public double RampUp { get => _rampUp; set => SetField(ref _rampUp, value, nameof(RampUp)); }
		public double RampDown { get => _rampDown; set => SetField(ref _rampDown, value, nameof(RampDown)); }

		private StimType _stimType;
		public StimType StimType { get => _stimType; set => SetField(ref _stimType, value, nameof(StimType)); }

		private int _electrodeDischargeTime;
		public int ElectrodeDischargeTime { get => _electrodeDischargeTime; set => SetField(ref _electrodeDischargeTime, value, nameof(ElectrodeDischargeTime)); }
		#endregion

		#region Counters
		private double _battery;
		/// <summary>Battery level, 0..1.</summary>
		public double Battery { get => _battery; set => SetField(ref _battery, value, nameof(Battery)); }

		private int _segmentCountdown, _trialsCountdown, _powerOffCounter;
		public int SegmentCountdown { get => _segmentCountdown; set => SetField(ref _segmentCountdown, value, nameof(SegmentCountdown)); }
		public int TrialsCountdown { get => _trialsCountdown; set => SetField(ref _trialsCountdown, value, nameof(TrialsCountdown)); }
		public int PowerOffCounter { get => _powerOffCounter; set => SetField(ref _powerOffCounter, value, nameof(PowerOffCounter)); }

		private ushort _tensTimeCounter;
		public ushort TensTimeCounter { get => _tensTimeCounter; set => SetField(ref _tensTimeCounter, value, nameof(TensTimeCounter)); }

		private int _errorPackets, _totalPackets;
		/// <summary>
		/// Both counts are plain stored values; ErrorRate is set by whatever writes it and is not
		/// computed from them here.
		/// </summary>
		public int ErrorPackets { get => _errorPackets; set => SetField(ref _errorPackets, value, nameof(ErrorPackets)); }
		public int TotalPackets { get => _totalPackets; set => SetField(ref _totalPackets, value, nameof(TotalPackets)); }

		private double _errorRate;
		public double ErrorRate { get => _errorRate; set => SetField(ref _errorRate, value, nameof(ErrorRate)); }
		#endregion

		#region Events
		/// <summary>
		/// These events are raised through the Invoke methods below, which pass the arguments on to
		/// Execute.OnUIThread.
		/// </summary>
		public event Action<DateTime, double, double> EmgReceived;
		public event Action<DateTime, double, double, double, double> StimReceived;
		public event Action<DateTime, bool, byte[]> PacketReceived;
		public event Action<string> DebugReceived;
		public event Action<int, int, string, Protocols.Packet190v1.PatientData, Protocols.Packet190v1.SessionStatistics> OnRalveTroSession;

		public void InvokeEmgReceived(DateTime time, double channel1, double channel2)
		{
			// The handler is read once into a local, so a subscriber removed after the null check
			// cannot turn the call into a null invocation.
			var handler = EmgReceived;
			if (handler != null) Execute.OnUIThread(() => handler(time, channel1, channel2));
		}

		public void InvokeStimReceived(DateTime time, double stim1, double stim2, double stim3, double stim4)
		{
			var handler = StimReceived;
			if (handler != null) Execute.OnUIThread(() => handler(time, stim1, stim2, stim3, stim4));
		}

		/// <summary>Raises PacketReceived with a copy of the given bytes.</summary>
		public void InvokePacketReceived(DateTime time, bool isValid, byte[] buffer, int offset, int count)
		{
			var handler = PacketReceived;
			// With no subscriber, nothing is copied.
			if (handler == null) return;
			// The copy gives handlers bytes that keep their values even if the caller reuses its
			// buffer. For example, offset 4 and count 10 copy buffer[4] through buffer[13] into
			// data[0] through data[9].
			var data = new byte[count];
			Array.Copy(buffer, offset, data, 0, count);
			Execute.OnUIThread(() => handler(time, isValid, data));
		}

		public void InvokeDebug(string message)
		{
			var handler = DebugReceived;
			// Same pattern as the other Invoke methods: the handler is captured once and skipped
			// when there is no subscriber.
			if (handler != null) Execute.OnUIThread(() => handler(message));
		}
		#endregion

		#region Statistics
		/// <summary>
		/// Starts inactive; only the two Download methods and their disposers replace it.
		/// </summary>
		public StatisticsCollector StatisticsCollector { get; private set; } = StatisticsCollector.Inactive;

		/// <summary>Collects the session statistics the device sends next; disposing stops collecting.</summary>
		public IDisposable DownloadSession(Action<DailyEntry> callback)
		{
			// Replaces any collector already set, so only one download collects at a time.
			StatisticsCollector = StatisticsCollector.ForSession(callback);
			// The disposer sets the inactive collector, whatever collector is current when it
			// runs.
			return new Disposer(() => StatisticsCollector = StatisticsCollector.Inactive);
		}

		/// <summary>Collects the report statistics the device sends next; disposing stops collecting.</summary>
		public IDisposable DownloadReport(Action<Dictionary<DateTime, DailyEntry>> callback, Action<int> progress)
		{
			// Report collection takes a result callback and a progress callback; like the session
			// form, it replaces the current collector.
			StatisticsCollector = StatisticsCollector.ForReport(callback, progress);
			return new Disposer(() => StatisticsCollector = StatisticsCollector.Inactive);
		}
		#endregion

		public void SwitchProtocol(Protocol protocol)
		{
			// The only path to the private Protocol setter; a change notice is raised only when a
			// different protocol is set.
			Protocol = protocol;
		}

		public void SetMode(DeviceMode mode)
		{
			Mode = mode;
			// Example: EtsPhase gives ETS, StimProg gives ESTIM, and any mode not named in either
			// test gives EMG.
			CurrentPhase = mode == DeviceMode.Ets || mode == DeviceMode.EtsPhase ? EmgEtsStim.ETS
				: mode == DeviceMode.Stim || mode == DeviceMode.StimProg || mode == DeviceMode.StimPhase ? EmgEtsStim.ESTIM
				: EmgEtsStim.EMG;
		}

		public void Reset(DeviceState state)
		{
			// A counter of 0 means the first packet that cannot name a type already makes
			// CheckDeviceType choose MyoPlus2Pro.
			Reset(state, 0);
		}

		/// <summary>Forgets the device's type and live values and sets the state.</summary>
		/// <param name="deviceTypeCounter">Packets to wait for a device type before assuming one.</param>
		public void Reset(DeviceState state, int deviceTypeCounter)
		{
			State = state;
			// Setting Unknown also resets Name through the Type setter. GetDeviceName has no entry
			// for Unknown, so Name becomes the enum value's text; if the type was already Unknown,
			// Name keeps its value.
			Type = DeviceType.Unknown;
			TypeId = null;
			// Cleared so that CheckDeviceType guesses the type from packets again until it is read
			// from the device.
			DeviceTypeFromPacket = false;
			DeviceTypeCounter = deviceTypeCounter;
			IsStarted = false;
			IsPaused = false;
			// Only live samples and the running flags are cleared; settings, counters, locks and
			// Connection keep their values.
			Channel1 = Channel2 = 0;
			Stim1 = Stim2 = Stim3 = Stim4 = 0;
		}
	}
}
