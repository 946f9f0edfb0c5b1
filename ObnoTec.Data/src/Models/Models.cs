/*
 * Holds the records the application stores and passes around: patients, users, referrers, reports,
 * sessions with their recorded graphs, templates, periods, stimulation samples and stored options.
 * Most records implement IPacketable and point at each other through long Id fields. The
 * properties that hold the referenced object itself, such as Patient or Therapist, are marked
 * Ignore. Graph groups the sample arrays of one recording with its GraphSettings, and Session
 * refers to it through GraphId; some Session subclasses override CalculateStatistics to fill in
 * figures from a Graph. Period and Template write and read a fixed binary layout with BinaryWriter
 * and BinaryReader, and pass their sample arrays to Database.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ObnoTec.Data;

namespace ObnoTec.Models {
    /// <summary>
    /// Electrode coordinates for one session: a first and a second minus/plus pair, each with X and
    /// Y, plus the Image selector that SetupDefaultPositions uses to choose the default layout.
    /// </summary>
    public class ElectrodePlacement : IPacketable {
        public long Id { get; set; }
        public long SessionId { get; set; }
        public int SessionType { get; set; }
        public int Image { get; set; }
        public int Minus1X { get; set; }
        public int Minus1Y { get; set; }
        public int Minus2X { get; set; }
        public int Minus2Y { get; set; }
        public int Plus1X { get; set; }
        public int Plus1Y { get; set; }
        public int Plus2X { get; set; }
        public int Plus2Y { get; set; }

        /// <summary>
        /// Sets fixed coordinates by Image. Image 0 sets only the first minus and plus pair and
        /// leaves the second pair as it was. Image 1 sets both pairs. Any other Image value changes
        /// nothing.
        /// </summary>
        public void SetupDefaultPositions() {
            if (this.Image == 0) {
                this.Minus1X = 114;
                this.Minus1Y = 98;
                this.Plus1X = 91;
                this.Plus1Y = 118;
            } else if (this.Image == 1) {
                this.Minus1X = 112;
                this.Minus1Y = 67;
                this.Plus1X = 113;
                this.Plus1Y = 36;

                this.Minus2X = 155;
                this.Minus2Y = 99;
                this.Plus2X = 72;
                this.Plus2Y = 97;
            }
        }
    }

    public class GameStorage : IPacketable {
        public long Id { get; set; }

        public long PatientId { get; set; }

        public String Game { get; set; }

        public String Storage { get; set; }
    }

    /// <summary>
    /// Display settings of one graph. Graph.SettingsFields is built from the public properties of
    /// this class, so adding or renaming a property here also changes that list.
    /// </summary>
    public class GraphSettings : IPacketable {

        public double TemplateLineWidth { get; set; }
        public double Offset { get; set; }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double ScaleY2 { get; set; }

        public ViewMode ViewMode { get; set; }

        public bool Threshold1Enabled { get; set; }
        public bool Threshold2Enabled { get; set; }

        public bool MarkersVisible { get; set; }
    }

    public class Graph : IPacketable {

        public long Id { get; set; }

        public Sample[] Channel1Emg { get; set; }
        public Sample[] Channel2Emg { get; set; }

        public Sample[] Channel1Threshold { get; set; }
        public Sample[] Channel2Threshold { get; set; }

        public Sample[] Channel1Template { get; set; }
        public Sample[] Channel2Template { get; set; }

        public Sample[] Stim1 { get; set; }
        public Sample[] Stim2 { get; set; }
        public Sample[] Stim3 { get; set; }
        public Sample[] Stim4 { get; set; }
        public StimSample[] StimParams { get; set; }

        [Jagged] public GraphSettings Settings { get; set; }

        [Ignore] public GraphMarker[] Markers { get; set; }
        [Ignore] public GraphIndicator[] Indicators { get; set; }

        /// <summary>
        /// Built once, when the Graph type is initialized, by reflecting over the public properties
        /// of GraphSettings and prefixing each with "Settings_". For example, ScaleX becomes
        /// "Settings_ScaleX".
        /// </summary>
        public static readonly String[] SettingsFields = typeof(GraphSettings).GetProperties().Select(p => "Settings_" + p.Name).ToArray();

        /// <summary>
        /// Starts Settings as a fresh GraphSettings so that a newly built Graph never has a null
        /// Settings.
        /// </summary>
        public Graph() {
            Settings = new GraphSettings();
        }
        /// <summary>
        /// Returns true only when Channel1Emg, Channel2Emg and Stim1 to Stim4 are each null, empty,
        /// or made only of samples whose Value is 0. Thresholds, templates and StimParams are not
        /// checked. For example, one Channel1Emg sample with Value 0.5 makes the result false, even
        /// if everything else is empty.
        /// </summary>
        public bool IsEmpty() {
            if (this.Channel1Emg == null || this.Channel1Emg.Length == 0 || this.Channel1Emg.All(x => x.Value == 0)) {
                if (this.Channel2Emg == null || this.Channel2Emg.Length == 0 || this.Channel2Emg.All(x => x.Value == 0)) {
                    if (this.Stim1 == null || this.Stim1.Length == 0 || this.Stim1.All(x => x.Value == 0)) {
                        if (this.Stim2 == null || this.Stim2.Length == 0 || this.Stim2.All(x => x.Value == 0)) {
                            if (this.Stim3 == null || this.Stim3.Length == 0 || this.Stim3.All(x => x.Value == 0)) {
                                if (this.Stim4 == null || this.Stim4.Length == 0 || this.Stim4.All(x => x.Value == 0)) {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

    }

    public class GraphIndicator : IPacketable {
        public long Id { get; set; }
        public long GraphId { get; set; }
        public double Value { get; set; }
        public String Comments { get; set; }
    }

    public class GraphMarker : IPacketable {
        public long Id { get; set; }
        public long GraphId { get; set; }
        public String Comments { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public GraphMarkerType Type { get; set; }

        /// <summary>
        /// Returns Comments up to its first carriage return, or the whole text if there is none.
        /// For example, "Pain\r\nlater" gives "Pain". Comments must not be null, since IndexOf is
        /// called on it directly.
        /// </summary>
        public override string ToString() {
            int i = Comments.IndexOf('\r');
            if (i == -1) {
                return Comments;
            } else {
                return Comments.Substring(0, i);
            }
        }
    }

    public class HomeReportEntry : IPacketable {
        public long Id { get; set; }
        public long PatientId { get; set; }

        public DateTime Date { get; set; }

        [Jagged] public Channels.WorkRestChannel Channel1 { get; set; }
        [Jagged] public Channels.WorkRestChannel Channel2 { get; set; }

        public double AverageThreshold { get; set; }
        public double AverageScore { get; set; }

        public TimeSpan EtsStimTime { get; set; }
        public double AveragemA1 { get; set; }
        public double AveragemA2 { get; set; }
        public double AveragemA3 { get; set; }
        public double AveragemA4 { get; set; }
        public double Stim1 { get; set; }
        public double Stim2 { get; set; }
        public double Stim3 { get; set; }
        public double Stim4 { get; set; }

        public HomeReportEntry() {
            Channel1 = new Channels.WorkRestChannel();
            Channel2 = new Channels.WorkRestChannel();
        }

        public TimeSpan EtsTime { get; set; }
        public TimeSpan EmgTime { get; set; }
        public TimeSpan StimTime { get; set; }
        /// <summary>
        /// Always the sum of the three times; the setter discards whatever is assigned. For
        /// example, EtsTime 10 min, EmgTime 5 min and StimTime 0 give 15 min.
        /// </summary>
        public TimeSpan SessionTime { get { return EtsTime + EmgTime + StimTime; } set { } }

        /// <summary>
        /// Takes the largest of the four values, not their mean. Stim1 to Stim4 of 2, 5, 0 and 3
        /// give 5. DeviceSession.Stim averages its values instead.
        /// </summary>
        public double Stim { get { return Math.Max(Math.Max(this.Stim1, this.Stim2), Math.Max(this.Stim3, this.Stim4)); } }

        /// <summary>
        /// Largest of the four averages, chosen the same way as Stim. For example, values of 1.5,
        /// 4, 0 and 0 give 4.
        /// </summary>
        public double AveragemA { get { return Math.Max(Math.Max(this.AveragemA1, this.AveragemA2), Math.Max(this.AveragemA3, this.AveragemA4)); } }

        [Ignore] public Sessions.DeviceSession[] Sessions { get; set; }

        /// <summary>
        /// One shared instance. Its properties stay settable, so a change made through Empty is
        /// seen everywhere Empty is used.
        /// </summary>
        public static readonly HomeReportEntry Empty = new HomeReportEntry();
    }

    public class DeviceReportToSession : IPacketable {
        public long Id { get; set; }
        public long SessionId { get; set; }
        public long ReportId { get; set; }
    }

    public class DeviceReport : IPacketable {
        public long Id { get; set; }

        public long PatientId { get; set; }
        [Ignore] public Patient Patient { get; set; }

        public int Number { get; set; }
        public DateTime Date { get; set; }

        public string Comments { get; set; }

        [Ignore] public Sessions.DeviceSession[] Sessions { get; set; }
        [Ignore] public int[] SessionNumbers { get; set; }
        /// <summary>
        /// Joins SessionNumbers with a comma and a space, so {3, 7, 12} gives "3, 7, 12". A null
        /// array gives an empty string.
        /// </summary>
        public String SessionNumbersText {
            get { return (null != SessionNumbers) ? String.Join(", ", SessionNumbers) : ""; }
        }
    }

    public class Option : IPacketable {
        /// <summary>
        /// The DataAnnotations Key attribute marks this string, not a numeric Id, as the key of
        /// Option.
        /// </summary>
        [Key]
        public String Key { get; set; }
        public String Value { get; set; }
    }

    public class PainType : IPacketable {
        public long Id { get; set; }
        public String Name { get; set; }

        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// Two PainTypes are equal when they share a non-zero Id, whatever their names are. When
        /// both Ids are 0, their Names must match. For example, Id 5 and Id 5 with different names
        /// are equal. Id 0 and Id 0 with the same Name are equal. Id 5 and Id 0 are never equal.
        /// </summary>
        public override bool Equals(Object obj) {
            PainType other = obj as PainType;
            if (other == null) {
                return false;
            } else if ((this.Id != 0 && this.Id == other.Id) ||
                (this.Id == 0 && this.Id == other.Id && this.Name == other.Name)) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Matches Equals: a non-zero Id hashes by Id alone, and a zero Id hashes by Name, with a
        /// null Name giving 0. Equal objects therefore get equal hashes.
        /// </summary>
        public override int GetHashCode() {
            return this.Id != 0 ? this.Id.GetHashCode() : (this.Name == null ? 0 : this.Name.GetHashCode());
        }
    }

    public class Patient : IPacketable {
        public long Id { get; set; }
        public string PatientId { get; set; }

        public string FirstName { get; set; }
        public string Surname { get; set; }
        /// <summary>
        /// Joins the two parts with one space. A null part becomes empty, so FirstName "A" with
        /// Surname null gives "A ".
        /// </summary>
        public string FullName { get { return FirstName + " " + Surname; } }

        public Sex Sex { get; set; }
        public string DateOfBirth { get; set; }
        public string HospitalNumber { get; set; }
        public string NhsNumber { get; set; }
        public string Address { get; set; }
        public string PostCode { get; set; }
        public string Country { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string Notes { get; set; }
        public bool IsDefault { get; set; }
        [Ignore] public ICollection<Session> Sessions { get; set; }
        [Ignore] public ICollection<Sessions.GameSession> GameSessions { get; set; }
    }

    public class Period : IPacketable {
        public long Id { get; set; }
        public long AuthorId { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public Sample[] Samples { get; set; }
        [Ignore] public User Author { get; set; }
        /// <summary>
        /// Both scales are worked out from Samples on every read, through the GetMaxTime and
        /// GetMaxValue extensions, so Samples must be set before they are read.
        /// </summary>
        [Ignore] public double ScaleX { get { return this.Samples.GetMaxTime(); } }
        [Ignore] public double ScaleY { get { return this.Samples.GetMaxValue(); } }

        /// <summary>
        /// File.Create overwrites any existing file. The layout is Id, AuthorId, Name (a
        /// length-prefixed string), then Date as Int64 ticks, followed by the samples from
        /// Database.WriteSamples. Only the ticks are stored, not the DateTime Kind. BinaryWriter
        /// does not accept a null Name.
        /// </summary>
        public static void Save(String fileName, Period period) {
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName))) {
                writer.Write(period.Id);
                writer.Write(period.AuthorId);
                writer.Write(period.Name);
                writer.Write(period.Date.Ticks);

                Database.WriteSamples(writer, period.Samples);
            }
        }
        /// <summary>
        /// Reads the fields in the same order that Save wrote them. Object initializers run in the
        /// order they are written, so the field order here must stay the same as in Save. Date
        /// comes back with Kind Unspecified.
        /// </summary>
        public static Period Load(String fileName) {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName))) {
                return new Period() {
                    Id = reader.ReadInt64(),
                    AuthorId = reader.ReadInt64(),
                    Name = reader.ReadString(),
                    Date = new DateTime(reader.ReadInt64()),
                    Samples = Database.ReadSamples(reader)
                };
            }
        }
    }

    public class ProgressReportToSession : IPacketable {
        public long Id { get; set; }
        public long SessionId { get; set; }
        public long ProgressReportId { get; set; }
    }

    public class ProgressReport : IPacketable {
        public long Id { get; set; }
        public int Number { get; set; }

        public DateTime Date { get; set; }

        public long PatientId { get; set; }
        [Ignore] public Patient Patient { get; set; }

        public long ReferrerId { get; set; }
        [Ignore] public Referrer Referrer { get; set; }

        public long TherapistId { get; set; }
        [Ignore] public User Therapist { get; set; }

        public long ConditionId { get; set; }
        [Ignore] public Condition Condition { get; set; }

        public string ReferralDate { get; set; }
        public string InitialTreatmentDate { get; set; }
        public string InitialAssessmentDate { get; set; }
        public string FinalAssessmentDate { get; set; }
        public string ProblemsIdentifiedByTherapist { get; set; }
        public string InitialAssessmentComments { get; set; }
        public string FinalAssessmentComments { get; set; }
        public string PrincipalTreatments { get; set; }
        public string PrioritiesAndPatientGoals { get; set; }
        public string CommentsRe { get; set; }
        public ViewMode ViewMode { get; set; }
        [Ignore] public Sessions.WorkRestSession[] Sessions { get; set; }
        [Ignore] public string SessionNumbers { get; set; }

        /// <summary>
        /// Returns 0 when Sessions is null, so callers can show a count without checking for null.
        /// </summary>
        public int SessionCount {
            get {
                if (this.Sessions != null) {
                    return this.Sessions.Count();
                }

                return 0;
            }
        }
    }

    public class Referrer : IPacketable {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
    }

    public class SavedDevice : IPacketable {
        public long Id { get; set; }
        public ulong Address { get; set; }
        public String Pin { get; set; }
        public String Name { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime LastConnected { get; set; }
    }

    public class Session : IPacketable {
        public long Id { get; set; }
        public long GraphId { get; set; }
        public long PatientId { get; set; }
        public long TherapistId { get; set; }
        public long ConditionId { get; set; }
        public long PainTypeId { get; set; }
        public int Number { get; set; }
        public DateTime Date { get; set; }
        public ProtocolType Protocol { get; set; }
        public String Device { get; set; }
        public String Comments { get; set; }
        public TimeSpan TotalTime { get; set; }
        public bool HasTwoChannels { get; set; }
        public string Notes { get; set; }
        public int FOIS { get; set; }
        public int PatientWeight { get; set; }

        [Ignore] public Patient Patient { get; set; }
        [Ignore] public User Therapist { get; set; }
        [Ignore] public Graph Graph { get; set; }
        [Ignore] public Condition Condition { get; set; }
        [Ignore] public PainType PainType { get; set; }
        [Ignore] public Attachment[] Attachments { get; set; }
        /// <summary>
        /// Returns 0 when no Attachments array is set.
        /// </summary>
        [Ignore] public int AttachmentCount {
            get {
                if (this.Attachments != null) {
                    return this.Attachments.Length;
                }

                return 0;
            }
        }
        /// <summary>
        /// The base implementation throws NotSupportedException. Any subclass that does not
        /// override it, such as SimplexSession, throws too.
        /// </summary>
        public virtual void CalculateStatistics(Graph graph) {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Does nothing by default. OpenDisplaySession overrides it to work out per-channel
        /// figures.
        /// </summary>
        public virtual void NewCalculateStatistics(Graph graph){}
    }

    /// <summary>
    /// Stimulation parameters that apply from Time onward. It is a struct, so assigning it copies
    /// all eight fields.
    /// </summary>
    public struct StimSample : IPacketable {
        public double Time;
        public StimType Type;
        public double MinRate;
        public double MaxRate;
        public double MinWidth;
        public double MaxWidth;
        public double RampUp;
        public double RampDown;

        /// <summary>
        /// For Mod and Han types, gives a "max-min" range with at most one decimal place, for
        /// example MaxRate 80 and MinRate 2.5 give "80-2.5". Any other type shows only MinRate, so
        /// 35 gives "35".
        /// </summary>
        public string Rate {
            get {
                if (this.Type == StimType.Mod || this.Type == StimType.Han) {
                    return String.Format("{0:0.#}-{1:0.#}", this.MaxRate, this.MinRate);
                } else {
                    return this.MinRate.ToString("0.#");
                }
            }
        }
        /// <summary>
        /// Uses the same rule as Rate, but with MaxWidth and MinWidth. For example, Mod with 250
        /// and 180 gives "250-180".
        /// </summary>
        public string Width {
            get {
                if (this.Type == StimType.Mod || this.Type == StimType.Han) {
                    return String.Format("{0:0.#}-{1:0.#}", this.MaxWidth, this.MinWidth);
                } else {
                    return this.MinWidth.ToString("0.#");
                }
            }
        }

        /// <summary>
        /// Only time is required. The type defaults to Emg and every rate, width and ramp defaults
        /// to 0.
        /// </summary>
        public StimSample(double time, StimType type = StimType.Emg, double minRate = 0.0, double maxRate = 0.0, 
                          double minWidth = 0.0, double maxWidth = 0.0, double rampUp = 0.0, double rampDown = 0.0) {
            this.Time = time;
            this.Type = type;
            this.MinRate = minRate;
            this.MaxRate = maxRate;
            this.MinWidth = minWidth;
            this.MaxWidth = maxWidth;
            this.RampUp = rampUp;
            this.RampDown = rampDown;
        }

        /// <summary>
        /// Uses the already formatted Rate and Width strings. For example, Time 12, Type Emg,
        /// MinRate 35, MinWidth 250 and zero ramps give "(12s; Emg; 35Hz; 250uS; 0; 0)".
        /// </summary>
        public override string ToString() {
            return String.Format("({0:0.#}s; {1}; {2:0.#}Hz; {3:0.#}uS; {4:0.#}; {5:0.#})", this.Time, this.Type, this.Rate, this.Width, this.RampUp, this.RampDown);
        }

        /// <summary>
        /// Compares every parameter except Time, so two samples taken at different moments with the
        /// same settings count as equal. The doubles are compared exactly.
        /// </summary>
        public bool ParamsEquals(StimSample other) {
            return this.Type == other.Type
                    && this.MinRate == other.MinRate
                    && this.MaxRate == other.MaxRate
                    && this.MinWidth == other.MinWidth
                    && this.MaxWidth == other.MaxWidth
                    && this.RampUp == other.RampUp
                    && this.RampDown == other.RampDown;
        }
    }

    public class Template : IPacketable {
        public long Id { get; set; }
        public long AuthorId { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public double LineWidth { get; set; }
        public int Trials { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double ScaleY2 { get; set; }
        public String Channel1Name { get; set; }
        public String Channel2Name { get; set; }
        public Sample[] Channel1 { get; set; }
        public Sample[] Channel2 { get; set; }
        [Ignore] public User Author { get; set; }

        /// <summary>
        /// Writes -1 in place of the real Id, followed by the fields in the order that Load reads
        /// them. The two samples blocks go last, Channel1 before Channel2. The Name and the channel
        /// names must not be null for BinaryWriter.
        /// </summary>
        public static void Save(String fileName, Template template) {
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName))) {
                writer.Write((long)-1);
                writer.Write(template.AuthorId);
                writer.Write(template.Name);
                writer.Write(template.Date.Ticks);
                writer.Write(template.LineWidth);
                writer.Write(template.Trials);
                writer.Write(template.ScaleX);
                writer.Write(template.ScaleY);
                writer.Write(template.ScaleY2);
                writer.Write(template.Channel1Name);
                writer.Write(template.Channel2Name);

                Database.WriteSamples(writer, template.Channel1);
                Database.WriteSamples(writer, template.Channel2);
            }
        }
        /// <summary>
        /// Reads the fields in the same order Save wrote them. A template written by Save therefore
        /// comes back with Id -1.
        /// </summary>
        public static Template Load(String fileName) {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName))) {
                var template = new Template() {
                                     Id = reader.ReadInt64(),
                                     AuthorId = reader.ReadInt64(),
                                     Name = reader.ReadString(),
                                     Date = new DateTime(reader.ReadInt64()),
                                     LineWidth = reader.ReadDouble(),
                                     Trials = reader.ReadInt32(),
                                     ScaleX = reader.ReadDouble(),
                                     ScaleY = reader.ReadDouble(),
                                     ScaleY2 = reader.ReadDouble(),
                                     Channel1Name = reader.ReadString(),
                                     Channel2Name = reader.ReadString(),
                                     Channel1 = Database.ReadSamples(reader),
                                     Channel2 = Database.ReadSamples(reader)
                                 };

                // Only a file with an Id other than -1 gets its LineWidth rescaled, as LineWidth /
                // 800 * ScaleY. For example, LineWidth 40 and ScaleY 200 give 10. Files from Save
                // keep LineWidth as stored.
                if (template.Id != -1) {
                    template.LineWidth = template.LineWidth / 800 * template.ScaleY;
                }

                return template;
            }
        }
    }

    public class User : IPacketable {
        public long Id { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        [ColumnName("password_pbkdf2")]
        public String PasswordPbkdf2 { get; set; }
        public string Name { get; set; }
        public string IdNumber { get; set; }
        public string Address { get; set; }
        public string PostCode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string SecretQuestion { get; set; }
        public string SecretAnswer { get; set; }
        public long LastTemplateId { get; set; }
        [Ignore] public string EnteredPassword { get; set; }
    }

    public class SessionSettings {
        public bool IsThreshold1Enabled { get; set; }
        public bool IsThreshold2Enabled { get; set; }
        public double Threshold1 { get; set; }
        public double Threshold2 { get; set; }
    }
}
