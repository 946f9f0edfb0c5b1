/*
 * Data holders for a dated summary record. DailyEntry carries clinical mode and program, current
 * and stimulation averages, durations, and session and trial counts. It nests one
 * DailyEntryChannel of work and rest, onset and release, peak and threshold statistics for each of
 * two channels. Nothing here validates values, and ModeName is the only computed member.
 */
namespace ObnoTec.Communication;

using System;

public class DailyEntryChannel {
    public double WorkAverage { get; set; }
    public double WorkAverageDeviation { get; set; }
    public double RestAverage { get; set; }
    public double RestAverageDeviation { get; set; }
    public double AverageOnset { get; set; }
    public double AverageRelease { get; set; }
    public double Peak { get; set; }
    public double Minimum { get; set; }
    public double AverageThreshold { get; set; }
    public int ValidOnsets { get; set; }
    public int ValidReleases { get; set; }
    public bool InPressureMode { get; set; }
}

public class DailyEntry {
    public int InitialPacket { get; set; }
    public int InitialChannel { get; set; }
    public DateTime Date { get; set; }

    public DailyEntryChannel Channel1 { get; set; }
    public DailyEntryChannel Channel2 { get; set; }

    /// <summary>
    /// Recomputed through DeviceHelper on every read, so it always matches the current ClinicalMode
    /// and Program and has no setter.
    /// </summary>
    public string ModeName {
        get {
            return DeviceHelper.GetModeName(ClinicalMode, Program);
        }
    }

    public ClinicalMode ClinicalMode { get; set; }
    public int Program { get; set; }
    public double AveragemA1 { get; set; }
    public double AveragemA2 { get; set; }
    public double AveragemA3 { get; set; }
    public double AveragemA4 { get; set; }

    public double Stim1 { get; set; }
    public double Stim2 { get; set; }
    public double Stim3 { get; set; }
    public double Stim4 { get; set; }

    public double AverageScore { get; set; }

    public TimeSpan EtsStimTime { get; set; }
    public TimeSpan EtsTime { get; set; }
    public TimeSpan EmgTime { get; set; }
    public TimeSpan StimTime { get; set; }
    public TimeSpan SessionTime { get; set; }

    public int Sessions { get; set; }
    public int Trials { get; set; }
    public int TrialsPassed { get; set; }

    /// <summary>
    /// Both channels are created up front, so code filling an entry can set their fields directly.
    /// The setters can still replace them, including with null.
    /// </summary>
    public DailyEntry() {
        Channel1 = new DailyEntryChannel();
        Channel2 = new DailyEntryChannel();
    }
}
