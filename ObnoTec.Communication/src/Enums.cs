/*
 * Defines the enumerations shared across the communication namespace: device modes, states,
 * phases, settings, statuses and two-state choices such as on/off. Many members carry explicit
 * integer values with gaps between them. Several two-state enums give their pairs reversed values,
 * so zero, the default of any enum field, means the second name (Synchronous, Manual, Off, Stim,
 * Rest, Narrow).
 */
using System;

namespace ObnoTec.Communication
{
	public enum AlternatingSynchronous
	{
		Alternating = 1,
		Synchronous = 0
	}

	public enum AutoManual
	{
		Auto = 1,
		Manual = 0
	}

	public enum BatteryStatus
	{
		BatteryOK = 0,
		BatteryLow,
		BatteryFlat
	}

	public enum BluetoothLEScanStatus
	{
		Inactive,
		Active
	}

	/// <summary>
	/// Members without a value follow the one before, so MyoPlusSports is 2 through
	/// MyoPlusPAndACustom at 9, and MyoPlus4SSTIMCustom is 108; the numbers in the listed gaps have
	/// no names.
	/// </summary>
	public enum ClinicalMode
	{
		Unknown = 0,
		MyoPlusContinence = 1,
		MyoPlusSports,
		MyoPlusRehab,
		MyoPlusFitness,
		MyoPlusAethetics,
		MyoPlusEMGCustom,
		MyoPlusSTIMCustom,
		MyoPlusETSCustom,
		MyoPlusPAndACustom,
		// 10-20 absent
		BmrNT1PatientMode = 21,
		BmrNT2PatientMode = 22,
		BmrNT3PatientMode = 23,
		// 24-30 absent
		BmrNT1TherapistMode = 31,
		BmrNT2TherapistMode = 32,
		BmrNT3TherapistMode = 33,
		// 34-40 absent
		MyoPlus2Continence = 41,
		MyoPlus2Sports = 42,
		MyoPlus2Rehab = 43,
		MyoPlus2Fitness = 44,
		MyoPlus2Aethetics = 45,
		MyoPlus2EMGCustom = 46,
		MyoPlus2STIMCustom = 47,
		MyoPlus2ETSCustom = 48,
		MyoPlus2PAndACustom = 49,
		MyoPlus2Tens = 50,
		// 51-70 absent
		MyoPlus4Continence = 71,
		MyoPlus4Sports = 72,
		MyoPlus4Rehab = 73,
		MyoPlus4Fitness = 74,
		MyoPlus4Aethetics = 75,
		MyoPlus4EMGCustom = 76,
		MyoPlus4STIMCustom = 77,
		MyoPlus4ETSCustom = 78,
		MyoPlus4PAndACustom = 79,
		MyoPlus4Tens = 80,
		// 81-100 absent
		MyoPlus4SBody = 101,
		MyoPlus4SBack,
		MyoPlus4SShoulder,
		MyoPlus4SUpperArm,
		MyoPlus4SLowerArm,
		MyoPlus4SUpperLeg,
		MyoPlus4SLowerLeg,
		MyoPlus4SSTIMCustom,
		// 109-200 absent
		SineBravo = 201,
		DuoBravoU = 202,
		DuoBravoN = 203,
		DuoBravoNU = 204,
		// 205-1000 absent
		OtherEMGCustom = 1001,
		OtherETSCustom = 1002,
		OtherSTIMCustom = 1003
	}

	public enum CriticalError
	{
		None = 0,
		BatteryLow,
		StimF
	};

	public enum CurrentPhaseType
	{
		Unknown = 0,
		StimWorkModFreqRest = 1,
		StimWorkModPhaseRest = 2,
		StimWorkRest = 3,
		StimBurst = 4,
		StimModFreq = 5,
		StimModmA = 6,
		StimModPhase = 7,
		StimModFreqModPhase = 8,
		PAMode = 9,
		StimCon = 10,
		Ets = 11,
		EmgWorkRest = 12,
		// 13-19 absent
		StimBst = 20,
		StimHan = 21,
		StimConWarmup = 22,
		NEts = 23,
		IEts = 24,
		REts = 25,
		StimSynRemote = 26,
		StimCns = 27,
		OpenDisplay = 28,
		FEts = 29,
		UEts = 30,
		// 31-239 absent
		Ets3 = 240,
		// 241-242 absent
		StimSyn = 243,
		// 244-248 absent
		StimMod = 249,
		StimCon2 = 250,
		Ets2 = 251,
		Emg = 252
	}

	public enum DatePart
	{
		Hour = 1,
		Minute = 2,
		Day = 3,
		Month = 4,
		Year = 5
	};

	/// <summary>
	/// Bits can be combined with bitwise OR: SupportsDeviceControlled | SupportsHomeReport gives 3,
	/// and None (0) means neither bit is set.
	/// </summary>
	[Flags]
	public enum DeviceFlags : ushort
	{
		None = 0,
		SupportsDeviceControlled = 1,
		SupportsHomeReport = 2 // Do not change type
	}

	public enum DeviceLang
	{
		None = 0,
		English,
		French,
		German,
		Spanish,
		Italian,
		Polish,
		Norwegian,
		ChineseMandarin,
		ChineseCantonese
	};

	/// <summary>
	/// Emg through StimProg take 0 to 3, and EmgTemplatePhase follows EmgWRPhase as 11.
	/// </summary>
	public enum DeviceMode
	{
		Emg = 0,
		Stim,
		Ets,
		StimProg,
		// -- 10+ Legacy generation
		EmgWRPhase = 10,
		EmgTemplatePhase,
		StimPhase = 50,
		EtsPhase = 100
	}

	public enum DeviceState
	{
		NoUsbStick = 0,
		NotConnected,
		Stim,
		Ets,
		Emg,
		Settings,
		SessionStatistics,
		ReportStatistics,
		NoData,
		Sessions,
		QuickCheck,
		InfrareOn,
		Standby,
		/// <summary>
		/// EMG aliases Emg with the value 4, so both names compare equal, and converting 4 to text
		/// may yield either name.
		/// </summary>
		EMG = Emg
	}

	public enum DeviceUsedAs
	{
		None = 0,
		Primary,
		Secondary
	}

	public enum EmgEtsStim
	{
		EMG = 0,
		ETS = 1,
		ESTIM = 2
	}

	public enum EmgStim
	{
		Emg = 1,
		Stim = 0
	}

	/// <summary>
	/// Numbering starts at Empty = 1 and runs to etsStim = 12, so a default value of 0 matches no
	/// name.
	/// </summary>
	public enum PhaseType
	{
		Empty = 1,
		Emg,
		Ets,
		StimCon,
		StimSyn,
		StimAlt,
		StimMod,
		StimBst,
		StimHan,
		StimConWarmup,
		emgStim,
		etsStim
	}

	public enum OnOff
	{
		On = 1,
		Off = 0
	}

	public enum RemoteSwitchStatus
	{
		Disabled = 0,
		Disconnected,
		Connected,
		Pressed
	}

	/// <summary>
	/// Values are positional from PhaseType = 0 to ArtifactCancellation = 23, so inserting or
	/// reordering a member shifts every later value.
	/// </summary>
	public enum SettingType
	{
		PhaseType = 0,
		FrequencyHI,
		FrequencyLO,
		PulseLO,
		PulseHI,
		PhaseTime,
		WorkTime,
		RestTime,
		Delay,
		RampUp,
		RampDown,
		Frequency,
		Pulse,
		SoundVolume,
		Trials,
		Threshold,
		SoundMode,
		Emg1,
		Emg2,
		StimTime,
		StimLimit,
		BargraphAveraging,
		Unused,
		ArtifactCancellation
	}

	public enum SettingsScreen
	{
        Settings,
        RTC,
        Language
	}

	public enum SoundMode
	{
		Below = 0,
		Continuous = 1,
		Above = 2,
		Off = 3
	}

	public enum StimFError
	{
		Ok = 0,
		Open = 1,
		Short = 2
	}

	public enum StimType
	{
		None = 0,
		Con = 1,
		Syn = 2,
		Alt = 3,
		Mod = 4,
		Bst = 5,
		Han = 6,
		BME = 7,
		Variable = 8,
		Static = 9,
		Burst = 10,
		Waveform = 11,
		WaveformBME = 12
	}

	/// <summary>
	/// Ratio is 0 and therefore the default, while MinMax and MaxOnly take 2 and 3.
	/// </summary>
	public enum ThresholdRatio
	{
		Threshold = 1,
		Ratio = 0,
		MinMax = 2,
		MaxOnly = 3
	}

	/// <summary>
	/// NeverOccurs takes 0, the default, so a Warning field that was never assigned reads as
	/// NeverOccurs rather than NoWarning.
	/// </summary>
	public enum Warning
	{
		NeverOccurs = 0,
		NoWarning = 1,
		StimF = 2,
		Output = 3
	}

	public enum WideNarrow
	{
		Wide = 1,
		Narrow = 0
	}

	public enum WorkRest
	{
		Work = 1,
		Rest = 0
	}
}
