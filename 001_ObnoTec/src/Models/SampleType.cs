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
    Ignore = Artifact | Rega
}
