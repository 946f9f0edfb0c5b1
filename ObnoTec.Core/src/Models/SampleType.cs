namespace ObnoTec.Models;

[Flags]
public enum SampleType : UInt16
{
    None = 0,
    Work = 1,
    Rest = 2,
    Rega = 4,
    Line = 8,
    LineBreak = 16,
    WorkLine = Work | Line,
    RestLine = Rest | Line,
    EndLine = 40,
    EndFinishLine = 72,
    StartLine = 136,
    Artifact = 256,
    Ignore = Artifact | Rega,

    // Other names of the members above, as the graphs, captions and templates read them.
    Unknown = None,
    Default = None,
    Normal = None,
    WorkBegin = Work,
    RestTime = Rest,
    RegaHi = Rega,
    RegaLo = Rega,
    Regeneration = Rega,
    Regeneration2 = Rega,
    StartStop = Line,
    WorkRest = Line,
    Text = Line,
    End = EndLine,
    EndFinish = EndFinishLine,
    Start = StartLine,
    NonRecording = Artifact,
    MaskIndividual = Work | Rest | Rega,

    // Flags of EMG samples; they share the Line bits, which only line samples carry, so that a
    // stored sample keeps them in its one type byte. Work/rest and ETS sessions never mix.
    Separator = Line,
    Prepare = 32,
    Release = 64,
    Onset = 128,
    ThresholdCrossUp = 32,
    ThresholdCrossDown = 64,
    NormalMep = 128,
    StimOff = Line,

    // Flags of the live graph series, never stored.
    Resume = 512,
    InsertLine = 1024,
    Filtered = 2048,
    Param = 4096,
    Threshold = 8192,
    High = 16384
}
