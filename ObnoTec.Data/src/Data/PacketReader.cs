/*
 * Decodes a byte buffer into model objects by reading fields in a fixed order from a little-endian
 * binary stream. Most public Read methods for model types, all but ReadSample and ReadStimSample,
 * call ReadObject. ReadObject reads an Int32 type id and uses it to pick the matching private
 * Internal reader from typeReaders. That reader reads the fields and may call the public Read
 * methods again for nested objects and arrays. Strings, byte arrays and arrays carry their own
 * null markers (a boolean flag or a length of -1), so any of them may come back null. All reads
 * share one stream position, so the order of calls and fields must match the order in which the
 * data was written.
 */
using System;
using System.IO;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Data
{
    /// <summary>
    /// Inherits BinaryReader's primitive reads, which are little-endian. It replaces ReadString, so
    /// every string in this format carries a presence flag, including the strings read inside the
    /// Internal methods.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        /// <summary>
        /// Maps each type id to its reader: the id written before an object is its index in this
        /// array. Entry 0 reads an Attachment, 13 a Patient and 35 a WorkRestChannel, so valid ids
        /// run from 0 to 35. Inserting, removing or reordering entries shifts every later id, and
        /// existing data then decodes as the wrong type.
        /// </summary>
        private Func<object>[] typeReaders;

        /// <summary>
        /// Reads from a MemoryStream over the given buffer. MemoryStream is seekable, which lets
        /// CheckLength compare against Length and Position. A null buffer makes the MemoryStream
        /// constructor throw ArgumentNullException.
        /// </summary>
        public PacketReader(byte[] buffer) : base(new MemoryStream(buffer))
        {
            // The delegates are bound to this instance, so each one reads from this reader's
            // stream. Method groups that return model classes convert to Func<object> because
            // their return types are reference types.
            typeReaders = new Func<object>[]
            {
                ReadAttachmentInternal,
                ReadConditionInternal,
                ReadElectrodePlacementInternal,
                ReadGameStorageInternal,
                ReadGraphSettingsInternal,
                ReadGraphInternal,
                ReadGraphIndicatorInternal,
                ReadGraphMarkerInternal,
                ReadHomeReportEntryInternal,
                ReadDeviceReportToSessionInternal,
                ReadDeviceReportInternal,
                ReadOptionInternal,
                ReadPainTypeInternal,
                ReadPatientInternal,
                ReadPeriodInternal,
                ReadProgressReportToSessionInternal,
                ReadProgressReportInternal,
                ReadReferrerInternal,
                ReadSavedDeviceInternal,
                ReadSessionInternal,
                ReadTemplateInternal,
                ReadUserInternal,
                ReadEtsSessionInternal,
                ReadDeviceSessionInternal,
                ReadGameSessionInternal,
                ReadOpenDisplaySessionInternal,
                ReadSimplexSessionInternal,
                ReadTemplatesSessionInternal,
                ReadRalveTroSessionInternal,
                ReadWorkRestSessionInternal,
                ReadEtsChannelInternal,
                ReadDeviceChannelInternal,
                ReadOpenDisplayChannelInternal,
                ReadTemplatesChannelInternal,
                ReadRalveTroChannelInternal,
                ReadWorkRestChannelInternal
            };
        }

        /// <summary>
        /// Because this overrides the base method, every ReadString call in this class, including
        /// those in the Internal readers, expects a one-byte boolean flag first. Example: a single
        /// 00 byte gives null and consumes one byte. The bytes 01 03 followed by the three bytes of
        /// "abc" give "abc", with 03 being the base reader's 7-bit encoded length.
        /// </summary>
        public override string ReadString()
        {
            // A zero byte means null. BinaryReader.ReadBoolean treats any non-zero byte as true,
            // so any other value goes on to read a length-prefixed string in the reader's
            // encoding.
            if (!ReadBoolean())
                return null;
            else
                return base.ReadString();
        }

        /// <summary>
        /// Reads eight bytes as a tick count, so 0 yields DateTime.MinValue. The result has
        /// DateTimeKind.Unspecified, so the kind the writer held is not carried. Tick counts
        /// outside DateTime's range make the constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public DateTime ReadDateTime()
        {
            return new DateTime(ReadInt64());
        }

        /// <summary>
        /// Reads eight bytes as a count of 100-nanosecond ticks, so 10,000,000 is one second and
        /// 600,000,000 is one minute. Every Int64 value, negative ones included, is a valid
        /// TimeSpan, so this never throws on range.
        /// </summary>
        public TimeSpan ReadTimeSpan()
        {
            return new TimeSpan(ReadInt64());
        }

        /// <summary>
        /// Reads an Int32 length followed by that many raw bytes, with -1 standing for null.
        /// Example: a length of 0 yields an empty array, not null. A length of 3 with only 2 bytes
        /// left throws InvalidDataException before any bytes are read.
        /// </summary>
        public byte[] ReadByteArray()
        {
            int len = ReadInt32();
            if (len == -1)
                return null;
            // CheckLength has already confirmed that len bytes remain, so ReadBytes returns
            // exactly len bytes rather than a shorter array cut off at the end of the stream.
            return ReadBytes(CheckLength(len));
        }

        /// <summary>
        /// Reads an Int32 element count, with -1 standing for null, then calls func once per
        /// element in index order. func must consume exactly one element's bytes so that the next
        /// read starts at the right place.
        /// </summary>
        public T[] ReadArray<T>(Func<T> func)
        {
            int len = ReadInt32();
            if (len == -1)
                return null;

            // CheckLength bounds the count by the bytes left in the stream, which caps the
            // allocation before any element is read. It compares elements with bytes: a count of 5
            // with 8 bytes left passes, but five Samples need 50 bytes. In that case the loop
            // below throws the base reader's EndOfStreamException partway through.
            T[] items = new T[CheckLength(len)];

            for (int i = 0; i < items.Length; i++)
                items[i] = func();

            return items;
        }

        /// <summary>
        /// Rejects any length below zero (every negative other than the -1 null marker, which
        /// callers handle first) and any length above Length minus Position. Example: with a
        /// 100-byte buffer at Position 96, lengths 0 to 4 pass and 5 throws InvalidDataException.
        /// </summary>
        private int CheckLength(int len)
        {
            if (len < 0 || len > BaseStream.Length - BaseStream.Position)
                throw new InvalidDataException("Array length exceeds the remaining packet data.");
            return len;
        }

        /// <summary>
        /// Dispatches on a four-byte type id. Any id outside 0 to 35, such as -1, yields null after
        /// consuming just those four bytes. This is how an absent nested object is encoded.
        /// </summary>
        private T ReadObject<T>() where T : class
        {
            int typeId = ReadInt32();
            if (typeId < 0 || typeId >= typeReaders.Length)
                return null;
            // The id, not T, chooses what is read. If the id selects a type not assignable to T,
            // all of that object's bytes are consumed first and then the cast throws
            // InvalidCastException. Example: ReadPatient on id 13 reads a Patient, while id 21
            // reads a User and fails here unless User is assignable to Patient.
            return (T)typeReaders[typeId]();
        }

        /// <summary>
        /// Reads a fixed 60-byte record with no type id and no null marker: seven doubles and one
        /// Int32, in the order listed. The cast to StimType keeps any Int32, whether or not it
        /// names a defined member.
        /// </summary>
        public StimSample ReadStimSample()
        {
            // C# evaluates object initializer assignments in the order written, so here and in
            // every initializer below the member order is the field order in the data. Swapping
            // two lines swaps which bytes go to which member.
            return new StimSample
            {
                Time = ReadDouble(),
                Type = (StimType)ReadInt32(),
                MinRate = ReadDouble(),
                MaxRate = ReadDouble(),
                MinWidth = ReadDouble(),
                MaxWidth = ReadDouble(),
                RampUp = ReadDouble(),
                RampDown = ReadDouble()
            };
        }

        /// <summary>
        /// Reads a fixed 10-byte record of a UInt32, a UInt16 and an Int32, with no type id. A
        /// sample array therefore costs a four-byte count plus ten bytes per element. The
        /// SampleType cast keeps undefined values as they are.
        /// </summary>
        public Sample ReadSample()
        {
            return new Sample
            {
                time = ReadUInt32(),
                value = ReadUInt16(),
                Type = (SampleType)ReadInt32()
            };
        }

        /// <summary>
        /// Expects type id 0 before the fields. Session readers call this for each element of their
        /// Attachments array, so one element can be null while the array is not.
        /// </summary>
        public Attachment ReadAttachment()
        {
            return ReadObject<Attachment>();
        }

        /// <summary>
        /// Reads two Int64 ids, an Int32, a flagged string and a length-prefixed byte array, in
        /// that order. Either of the last two may come back null.
        /// </summary>
        private Attachment ReadAttachmentInternal()
        {
            return new Attachment
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                SessionType = ReadInt32(),
                Name = ReadString(),
                Contents = ReadByteArray()
            };
        }

        public Condition ReadCondition()
        {
            return ReadObject<Condition>();
        }

        /// <summary>
        /// Reads an Int64 then a flagged string, so Name may be null while Id is always read.
        /// </summary>
        private Condition ReadConditionInternal()
        {
            return new Condition
            {
                Id = ReadInt64(),
                Name = ReadString()
            };
        }

        public ElectrodePlacement ReadElectrodePlacement()
        {
            return ReadObject<ElectrodePlacement>();
        }

        /// <summary>
        /// The body has a fixed size of 56 bytes after the four-byte id: two Int64 values followed
        /// by ten Int32 values, with no strings or nested objects.
        /// </summary>
        private ElectrodePlacement ReadElectrodePlacementInternal()
        {
            return new ElectrodePlacement
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                SessionType = ReadInt32(),
                Image = ReadInt32(),
                Minus1X = ReadInt32(),
                Minus1Y = ReadInt32(),
                Minus2X = ReadInt32(),
                Minus2Y = ReadInt32(),
                Plus1X = ReadInt32(),
                Plus1Y = ReadInt32(),
                Plus2X = ReadInt32(),
                Plus2Y = ReadInt32()
            };
        }

        public GameStorage ReadGameStorage()
        {
            return ReadObject<GameStorage>();
        }

        /// <summary>
        /// Reads two Int64 ids then two flagged strings, so Game and Storage may each be null
        /// independently.
        /// </summary>
        private GameStorage ReadGameStorageInternal()
        {
            return new GameStorage
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                Game = ReadString(),
                Storage = ReadString()
            };
        }

        /// <summary>
        /// Expects type id 4. ReadGraphInternal calls this for its Settings, so a graph can carry
        /// null settings.
        /// </summary>
        public GraphSettings ReadGraphSettings()
        {
            return ReadObject<GraphSettings>();
        }

        /// <summary>
        /// Reads a fixed 47-byte body: five doubles (40 bytes), an Int32 view mode (4) and three
        /// one-byte booleans (3). The ViewMode cast keeps any Int32 unchanged.
        /// </summary>
        private GraphSettings ReadGraphSettingsInternal()
        {
            return new GraphSettings
            {
                TemplateLineWidth = ReadDouble(),
                Offset = ReadDouble(),
                ScaleX = ReadDouble(),
                ScaleY = ReadDouble(),
                ScaleY2 = ReadDouble(),
                ViewMode = (ViewMode)ReadInt32(),
                Threshold1Enabled = ReadBoolean(),
                Threshold2Enabled = ReadBoolean(),
                MarkersVisible = ReadBoolean()
            };
        }

        /// <summary>
        /// Expects type id 5. The shared block of every session reader calls this, so each
        /// session's graph may be null.
        /// </summary>
        public Graph ReadGraph()
        {
            return ReadObject<Graph>();
        }

        /// <summary>
        /// After the Int64 id come ten Sample arrays, then one StimSample array. Each array is a
        /// count (or -1 for null) followed by ten bytes per Sample or sixty per StimSample.
        /// Example: Channel1Emg holding 3 samples takes 4 + 30 = 34 bytes, and an empty Stim4 takes
        /// just its 4-byte count.
        /// </summary>
        private Graph ReadGraphInternal()
        {
            // Settings goes through ReadGraphSettings, so it carries its own type id and may be
            // null. Each element of Markers and Indicators likewise carries its own id, 7 or 6,
            // unlike the plain Sample elements read above.
            return new Graph
            {
                Id = ReadInt64(),
                Channel1Emg = ReadArray(() => ReadSample()),
                Channel2Emg = ReadArray(() => ReadSample()),
                Channel1Threshold = ReadArray(() => ReadSample()),
                Channel2Threshold = ReadArray(() => ReadSample()),
                Channel1Template = ReadArray(() => ReadSample()),
                Channel2Template = ReadArray(() => ReadSample()),
                Stim1 = ReadArray(() => ReadSample()),
                Stim2 = ReadArray(() => ReadSample()),
                Stim3 = ReadArray(() => ReadSample()),
                Stim4 = ReadArray(() => ReadSample()),
                StimParams = ReadArray(() => ReadStimSample()),
                Settings = ReadGraphSettings(),
                Markers = ReadArray(() => ReadGraphMarker()),
                Indicators = ReadArray(() => ReadGraphIndicator())
            };
        }

        public GraphIndicator ReadGraphIndicator()
        {
            return ReadObject<GraphIndicator>();
        }

        /// <summary>
        /// Reads two Int64 ids, a double and a flagged string. GraphId is read from the data, not
        /// taken from the enclosing Graph.
        /// </summary>
        private GraphIndicator ReadGraphIndicatorInternal()
        {
            return new GraphIndicator
            {
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                Value = ReadDouble(),
                Comments = ReadString()
            };
        }

        public GraphMarker ReadGraphMarker()
        {
            return ReadObject<GraphMarker>();
        }

        /// <summary>
        /// StartTime and EndTime are tick counts decoded by ReadTimeSpan. The GraphMarkerType cast
        /// keeps any Int32, defined member or not.
        /// </summary>
        private GraphMarker ReadGraphMarkerInternal()
        {
            return new GraphMarker
            {
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                Comments = ReadString(),
                StartTime = ReadTimeSpan(),
                EndTime = ReadTimeSpan(),
                Type = (GraphMarkerType)ReadInt32()
            };
        }

        public HomeReportEntry ReadHomeReportEntry()
        {
            return ReadObject<HomeReportEntry>();
        }

        /// <summary>
        /// Channel1 and Channel2 are nested WorkRestChannel objects, each with id 35 or a null id,
        /// read before the doubles and TimeSpans. Sessions is an array of DeviceSession objects
        /// with id 23. Each of those in turn reads its own nested patient, user, graph, condition,
        /// pain type and attachments.
        /// </summary>
        private HomeReportEntry ReadHomeReportEntryInternal()
        {
            return new HomeReportEntry
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                Date = ReadDateTime(),
                Channel1 = ReadWorkRestChannel(),
                Channel2 = ReadWorkRestChannel(),
                AverageThreshold = ReadDouble(),
                AverageScore = ReadDouble(),
                EtsStimTime = ReadTimeSpan(),
                AveragemA1 = ReadDouble(),
                AveragemA2 = ReadDouble(),
                AveragemA3 = ReadDouble(),
                AveragemA4 = ReadDouble(),
                Stim1 = ReadDouble(),
                Stim2 = ReadDouble(),
                Stim3 = ReadDouble(),
                Stim4 = ReadDouble(),
                EtsTime = ReadTimeSpan(),
                EmgTime = ReadTimeSpan(),
                StimTime = ReadTimeSpan(),
                SessionTime = ReadTimeSpan(),
                Sessions = ReadArray(() => ReadDeviceSession())
            };
        }

        public DeviceReportToSession ReadDeviceReportToSession()
        {
            return ReadObject<DeviceReportToSession>();
        }

        /// <summary>
        /// Reads a fixed 24-byte body of three Int64 ids, with no nested objects.
        /// </summary>
        private DeviceReportToSession ReadDeviceReportToSessionInternal()
        {
            return new DeviceReportToSession
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                ReportId = ReadInt64()
            };
        }

        public DeviceReport ReadDeviceReport()
        {
            return ReadObject<DeviceReport>();
        }

        /// <summary>
        /// Patient is a nested object with its own type id. SessionNumbers is a plain Int32 array
        /// whose elements carry no type id and take four bytes each. By contrast, each Sessions
        /// element starts with id 23 and may be null.
        /// </summary>
        private DeviceReport ReadDeviceReportInternal()
        {
            return new DeviceReport
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Comments = ReadString(),
                Patient = ReadPatient(),
                Sessions = ReadArray(() => ReadDeviceSession()),
                SessionNumbers = ReadArray(() => ReadInt32())
            };
        }

        public Option ReadOption()
        {
            return ReadObject<Option>();
        }

        /// <summary>
        /// Option has no Id. Both Key and Value are flagged strings, so either can be null, and the
        /// whole body is just two strings.
        /// </summary>
        private Option ReadOptionInternal()
        {
            return new Option
            {
                Key = ReadString(),
                Value = ReadString()
            };
        }

        public PainType ReadPainType()
        {
            return ReadObject<PainType>();
        }

        private PainType ReadPainTypeInternal()
        {
            return new PainType
            {
                Id = ReadInt64(),
                Name = ReadString()
            };
        }

        /// <summary>
        /// Expects type id 13. DeviceReport, ProgressReport and the shared session block call this
        /// for their Patient member.
        /// </summary>
        public Patient ReadPatient()
        {
            return ReadObject<Patient>();
        }

        /// <summary>
        /// DateOfBirth is read as a flagged string, not through ReadDateTime, so it holds whatever
        /// text was written. Sex is cast from an Int32 without checking, and IsDefault is a single
        /// byte at the end.
        /// </summary>
        private Patient ReadPatientInternal()
        {
            return new Patient
            {
                Id = ReadInt64(),
                PatientId = ReadString(),
                FirstName = ReadString(),
                Surname = ReadString(),
                Sex = (Sex)ReadInt32(),
                DateOfBirth = ReadString(),
                HospitalNumber = ReadString(),
                NhsNumber = ReadString(),
                Address = ReadString(),
                PostCode = ReadString(),
                Country = ReadString(),
                HomePhone = ReadString(),
                WorkPhone = ReadString(),
                Notes = ReadString(),
                IsDefault = ReadBoolean()
            };
        }

        public Period ReadPeriod()
        {
            return ReadObject<Period>();
        }

        /// <summary>
        /// Samples come before the nested Author, so the User's type id is read only after the
        /// whole sample array has been consumed.
        /// </summary>
        private Period ReadPeriodInternal()
        {
            return new Period
            {
                Id = ReadInt64(),
                AuthorId = ReadInt64(),
                Name = ReadString(),
                Date = ReadDateTime(),
                Samples = ReadArray(() => ReadSample()),
                Author = ReadUser()
            };
        }

        public ProgressReportToSession ReadProgressReportToSession()
        {
            return ReadObject<ProgressReportToSession>();
        }

        /// <summary>
        /// Reads a fixed 24-byte body of three Int64 ids, the same layout as DeviceReportToSession.
        /// </summary>
        private ProgressReportToSession ReadProgressReportToSessionInternal()
        {
            return new ProgressReportToSession
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                ProgressReportId = ReadInt64()
            };
        }

        public ProgressReport ReadProgressReport()
        {
            return ReadObject<ProgressReport>();
        }

        /// <summary>
        /// The referral, treatment and assessment dates are flagged strings rather than tick
        /// counts. After ViewMode come four nested objects, each with its own type id, then a
        /// WorkRestSession array. SessionNumbers is read last as a single string, not as the Int32
        /// array that DeviceReport uses.
        /// </summary>
        private ProgressReport ReadProgressReportInternal()
        {
            return new ProgressReport
            {
                Id = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                PatientId = ReadInt64(),
                ReferrerId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                ReferralDate = ReadString(),
                InitialTreatmentDate = ReadString(),
                InitialAssessmentDate = ReadString(),
                FinalAssessmentDate = ReadString(),
                ProblemsIdentifiedByTherapist = ReadString(),
                InitialAssessmentComments = ReadString(),
                FinalAssessmentComments = ReadString(),
                PrincipalTreatments = ReadString(),
                PrioritiesAndPatientGoals = ReadString(),
                CommentsRe = ReadString(),
                ViewMode = (ViewMode)ReadInt32(),
                Patient = ReadPatient(),
                Referrer = ReadReferrer(),
                Therapist = ReadUser(),
                Condition = ReadCondition(),
                Sessions = ReadArray(() => ReadWorkRestSession()),
                SessionNumbers = ReadString()
            };
        }

        public Referrer ReadReferrer()
        {
            return ReadObject<Referrer>();
        }

        /// <summary>
        /// Reads an Int64 then three flagged strings, each of which may be null.
        /// </summary>
        private Referrer ReadReferrerInternal()
        {
            return new Referrer
            {
                Id = ReadInt64(),
                Name = ReadString(),
                Phone = ReadString(),
                Address = ReadString()
            };
        }

        public SavedDevice ReadSavedDevice()
        {
            return ReadObject<SavedDevice>();
        }

        /// <summary>
        /// Address is read as an unsigned 64-bit value. LastSeen and LastConnected are tick counts
        /// decoded by ReadDateTime.
        /// </summary>
        private SavedDevice ReadSavedDeviceInternal()
        {
            return new SavedDevice
            {
                Id = ReadInt64(),
                Address = ReadUInt64(),
                Pin = ReadString(),
                Name = ReadString(),
                LastSeen = ReadDateTime(),
                LastConnected = ReadDateTime()
            };
        }

        public Session ReadSession()
        {
            return ReadObject<Session>();
        }

        /// <summary>
        /// The sequence from Id through Attachments is the shared block that every session variant
        /// reader except ReadGameSessionInternal reads after its own fields. A change to this
        /// sequence must be repeated in each of those readers to stay in step with the data.
        /// </summary>
        private Session ReadSessionInternal()
        {
            // Patient, Therapist, Graph, Condition and PainType each begin with their own type id.
            // Any of them can therefore be null even though PatientId, TherapistId and the other
            // Int64 ids above are always read.
            return new Session
            {
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        public Template ReadTemplate()
        {
            return ReadObject<Template>();
        }

        /// <summary>
        /// Channel1Name and Channel2Name precede the two Sample arrays, and Author is read last
        /// with its own type id.
        /// </summary>
        private Template ReadTemplateInternal()
        {
            return new Template
            {
                Id = ReadInt64(),
                AuthorId = ReadInt64(),
                Name = ReadString(),
                Date = ReadDateTime(),
                LineWidth = ReadDouble(),
                Trials = ReadInt32(),
                ScaleX = ReadDouble(),
                ScaleY = ReadDouble(),
                ScaleY2 = ReadDouble(),
                Channel1Name = ReadString(),
                Channel2Name = ReadString(),
                Channel1 = ReadArray(() => ReadSample()),
                Channel2 = ReadArray(() => ReadSample()),
                Author = ReadUser()
            };
        }

        /// <summary>
        /// Expects type id 21. Period, Template and ProgressReport call this, and so does the
        /// shared session block for Therapist.
        /// </summary>
        public User ReadUser()
        {
            return ReadObject<User>();
        }

        /// <summary>
        /// Reads twelve flagged strings and two Int64 values. LastTemplateId sits between
        /// SecretAnswer and EnteredPassword, so the last string starts right after an eight-byte
        /// integer.
        /// </summary>
        private User ReadUserInternal()
        {
            return new User
            {
                Id = ReadInt64(),
                Login = ReadString(),
                Password = ReadString(),
                PasswordPbkdf2 = ReadString(),
                Name = ReadString(),
                IdNumber = ReadString(),
                Address = ReadString(),
                PostCode = ReadString(),
                Country = ReadString(),
                Phone = ReadString(),
                SecretQuestion = ReadString(),
                SecretAnswer = ReadString(),
                LastTemplateId = ReadInt64(),
                EnteredPassword = ReadString()
            };
        }

        public EtsSession ReadEtsSession()
        {
            return ReadObject<EtsSession>();
        }

        /// <summary>
        /// Its own fields come first: two nested EtsChannel objects with id 30, three TimeSpans,
        /// two Int32 values, then five doubles. The shared session block follows, in the same order
        /// as ReadSessionInternal.
        /// </summary>
        private EtsSession ReadEtsSessionInternal()
        {
            return new EtsSession
            {
                Channel1 = ReadEtsChannel(),
                Channel2 = ReadEtsChannel(),
                WorkTime = ReadTimeSpan(),
                RestTime = ReadTimeSpan(),
                StimTime = ReadTimeSpan(),
                Trials = ReadInt32(),
                ElectrodeDischargeTime = ReadInt32(),
                Rate = ReadDouble(),
                Width = ReadDouble(),
                RampUpDown = ReadDouble(),
                AverageTargetThreshold = ReadDouble(),
                AverageScore = ReadDouble(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        /// <summary>
        /// Expects type id 23. HomeReportEntry and DeviceReport read their Sessions arrays through
        /// this method.
        /// </summary>
        public DeviceSession ReadDeviceSession()
        {
            return ReadObject<DeviceSession>();
        }

        /// <summary>
        /// Two nested DeviceChannel objects with id 31 come first. They are followed by two Int32
        /// values, nine doubles and four TimeSpans, and then the shared session block.
        /// </summary>
        private DeviceSession ReadDeviceSessionInternal()
        {
            return new DeviceSession
            {
                Channel1 = ReadDeviceChannel(),
                Channel2 = ReadDeviceChannel(),
                ClinicalMode = ReadInt32(),
                Program = ReadInt32(),
                AverageScore = ReadDouble(),
                AveragemA1 = ReadDouble(),
                AveragemA2 = ReadDouble(),
                AveragemA3 = ReadDouble(),
                AveragemA4 = ReadDouble(),
                Stim1 = ReadDouble(),
                Stim2 = ReadDouble(),
                Stim3 = ReadDouble(),
                Stim4 = ReadDouble(),
                EtsTime = ReadTimeSpan(),
                EmgTime = ReadTimeSpan(),
                StimTime = ReadTimeSpan(),
                EtsStimTime = ReadTimeSpan(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        public GameSession ReadGameSession()
        {
            return ReadObject<GameSession>();
        }

        /// <summary>
        /// Unlike the other session readers, this one reads no nested objects, graph or
        /// attachments. Apart from its five flagged strings the body is a fixed 68 bytes of
        /// integers, doubles and tick counts. The Difficulty cast keeps any Int32.
        /// </summary>
        private GameSession ReadGameSessionInternal()
        {
            return new GameSession
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Duration = ReadTimeSpan(),
                Game = ReadString(),
                Device = ReadString(),
                Score = ReadString(),
                ScoreValue = ReadInt32(),
                Difficulty = (Difficulty)ReadInt32(),
                LowEmg = ReadDouble(),
                MaxEmg = ReadDouble(),
                Notes = ReadString(),
                Unit = ReadString()
            };
        }

        public OpenDisplaySession ReadOpenDisplaySession()
        {
            return ReadObject<OpenDisplaySession>();
        }

        /// <summary>
        /// Only the two nested OpenDisplayChannel objects with id 32 precede the shared session
        /// block.
        /// </summary>
        private OpenDisplaySession ReadOpenDisplaySessionInternal()
        {
            return new OpenDisplaySession
            {
                Channel1 = ReadOpenDisplayChannel(),
                Channel2 = ReadOpenDisplayChannel(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        public SimplexSession ReadSimplexSession()
        {
            return ReadObject<SimplexSession>();
        }

        /// <summary>
        /// There are no nested channel objects. Eleven doubles, an Int32 SessionCount and a Unit
        /// string come before the shared session block.
        /// </summary>
        private SimplexSession ReadSimplexSessionInternal()
        {
            return new SimplexSession
            {
                WorkAverage = ReadDouble(),
                WorkAverageDeviation = ReadDouble(),
                Peak = ReadDouble(),
                AverageOnset = ReadDouble(),
                ValidOnsets = ReadDouble(),
                RestAverage = ReadDouble(),
                RestAverageDeviation = ReadDouble(),
                Minimum = ReadDouble(),
                AverageRelease = ReadDouble(),
                ValidReleases = ReadDouble(),
                AverageThreshold = ReadDouble(),
                SessionCount = ReadInt32(),
                Unit = ReadString(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        public TemplatesSession ReadTemplatesSession()
        {
            return ReadObject<TemplatesSession>();
        }

        /// <summary>
        /// Two nested TemplatesChannel objects with id 33 precede the shared session block.
        /// </summary>
        private TemplatesSession ReadTemplatesSessionInternal()
        {
            return new TemplatesSession
            {
                Channel1 = ReadTemplatesChannel(),
                Channel2 = ReadTemplatesChannel(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        public RalveTroSession ReadRalveTroSession()
        {
            return ReadObject<RalveTroSession>();
        }

        /// <summary>
        /// Field widths vary here. PulseWidth and TriggeredTrials are two-byte UInt16 values.
        /// Frequency, WorkTime, EvenWorkTime, RestTime, StimTime, TrialsGoal and TrialsAchieved are
        /// single bytes, so 255 is the largest value each can hold. Reading any of them at a
        /// different width shifts every later field. The three enum casts keep any Int32, including
        /// flag combinations.
        /// </summary>
        private RalveTroSession ReadRalveTroSessionInternal()
        {
            return new RalveTroSession
            {
                Channel1 = ReadRalveTroChannel(),
                Channel2 = ReadRalveTroChannel(),
                Type = (RalveTroMode)ReadInt32(),
                ChannelMode = (RalveTroChannelMode)ReadInt32(),
                Flags = (RalveTroSessionFlags)ReadInt32(),
                PulseWidth = ReadUInt16(),
                Frequency = ReadByte(),
                WorkTime = ReadByte(),
                EvenWorkTime = ReadByte(),
                RestTime = ReadByte(),
                RampUp = ReadDouble(),
                RampDown = ReadDouble(),
                Delay = ReadDouble(),
                HoldTime = ReadDouble(),
                StimTime = ReadByte(),
                Thrs1 = ReadDouble(),
                Thrs2 = ReadDouble(),
                TrialsGoal = ReadByte(),
                TrialsAchieved = ReadByte(),
                AverageTriggerTime = ReadDouble(),
                TriggeredTrials = ReadUInt16(),
                AvgStim1 = ReadDouble(),
                AvgStim2 = ReadDouble(),
                AvgStim3 = ReadDouble(),
                AvgStim4 = ReadDouble(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        /// <summary>
        /// Expects type id 29. ReadProgressReportInternal reads its Sessions array through this
        /// method.
        /// </summary>
        public WorkRestSession ReadWorkRestSession()
        {
            return ReadObject<WorkRestSession>();
        }

        /// <summary>
        /// Two nested WorkRestChannel objects with id 35 come first. They are followed by two
        /// TimeSpans, two Int32 values and three doubles, then the shared session block.
        /// </summary>
        private WorkRestSession ReadWorkRestSessionInternal()
        {
            return new WorkRestSession
            {
                Channel1 = ReadWorkRestChannel(),
                Channel2 = ReadWorkRestChannel(),
                WorkTime = ReadTimeSpan(),
                RestTime = ReadTimeSpan(),
                Trials = ReadInt32(),
                QualityOfLifeFactor = ReadInt32(),
                Force = ReadDouble(),
                Angle = ReadDouble(),
                ReleaseThreshold = ReadDouble(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(() => ReadAttachment())
            };
        }

        /// <summary>
        /// Expects type id 30. Only ReadEtsSessionInternal calls this, once for each of its two
        /// channels.
        /// </summary>
        public EtsChannel ReadEtsChannel()
        {
            return ReadObject<EtsChannel>();
        }

        /// <summary>
        /// The Unit string sits between Average and Median, so the fixed-width doubles are split
        /// around a variable-length string. Stim is read first, ahead of the fields shared with
        /// OpenDisplayChannel.
        /// </summary>
        private EtsChannel ReadEtsChannelInternal()
        {
            return new EtsChannel
            {
                Stim = ReadDouble(),
                Minimum = ReadDouble(),
                Peak = ReadDouble(),
                Average = ReadDouble(),
                Unit = ReadString(),
                Median = ReadDouble(),
                DeviationPercent = ReadDouble(),
                LowerQuartile = ReadDouble(),
                UpperQuartile = ReadDouble(),
                StandardDeviation = ReadDouble(),
                Power = ReadDouble(),
                Mode = ReadDouble()
            };
        }

        public DeviceChannel ReadDeviceChannel()
        {
            return ReadObject<DeviceChannel>();
        }

        /// <summary>
        /// The first ten doubles match WorkRestChannel's, but here AverageThreshold comes before
        /// Unit, and nothing follows the string.
        /// </summary>
        private DeviceChannel ReadDeviceChannelInternal()
        {
            return new DeviceChannel
            {
                WorkAverage = ReadDouble(),
                WorkAverageDeviation = ReadDouble(),
                Peak = ReadDouble(),
                AverageOnset = ReadDouble(),
                ValidOnsets = ReadDouble(),
                RestAverage = ReadDouble(),
                RestAverageDeviation = ReadDouble(),
                Minimum = ReadDouble(),
                AverageRelease = ReadDouble(),
                ValidReleases = ReadDouble(),
                AverageThreshold = ReadDouble(),
                Unit = ReadString()
            };
        }

        public OpenDisplayChannel ReadOpenDisplayChannel()
        {
            return ReadObject<OpenDisplayChannel>();
        }

        /// <summary>
        /// Reads the same sequence as EtsChannel without the leading Stim: three doubles, Unit,
        /// then seven doubles.
        /// </summary>
        private OpenDisplayChannel ReadOpenDisplayChannelInternal()
        {
            return new OpenDisplayChannel
            {
                Minimum = ReadDouble(),
                Peak = ReadDouble(),
                Average = ReadDouble(),
                Unit = ReadString(),
                Median = ReadDouble(),
                DeviationPercent = ReadDouble(),
                LowerQuartile = ReadDouble(),
                UpperQuartile = ReadDouble(),
                StandardDeviation = ReadDouble(),
                Power = ReadDouble(),
                Mode = ReadDouble()
            };
        }

        public TemplatesChannel ReadTemplatesChannel()
        {
            return ReadObject<TemplatesChannel>();
        }

        /// <summary>
        /// AverageDeviation, a one-byte HasNoTemplate flag and Score come first. The rest is the
        /// same sequence that OpenDisplayChannel reads, starting at Minimum.
        /// </summary>
        private TemplatesChannel ReadTemplatesChannelInternal()
        {
            return new TemplatesChannel
            {
                AverageDeviation = ReadDouble(),
                HasNoTemplate = ReadBoolean(),
                Score = ReadDouble(),
                Minimum = ReadDouble(),
                Peak = ReadDouble(),
                Average = ReadDouble(),
                Unit = ReadString(),
                Median = ReadDouble(),
                DeviationPercent = ReadDouble(),
                LowerQuartile = ReadDouble(),
                UpperQuartile = ReadDouble(),
                StandardDeviation = ReadDouble(),
                Power = ReadDouble(),
                Mode = ReadDouble()
            };
        }

        public RalveTroChannel ReadRalveTroChannel()
        {
            return ReadObject<RalveTroChannel>();
        }

        /// <summary>
        /// Reads six doubles and an Int32, which is 52 bytes, before the Unit string that ends the
        /// body.
        /// </summary>
        private RalveTroChannel ReadRalveTroChannelInternal()
        {
            return new RalveTroChannel
            {
                MaxThrs = ReadDouble(),
                MinThrs = ReadDouble(),
                AvgThrs = ReadDouble(),
                MaxWork = ReadDouble(),
                AvgWork = ReadDouble(),
                AvgBaseline = ReadDouble(),
                TimeAboveThreshold = ReadInt32(),
                Unit = ReadString()
            };
        }

        /// <summary>
        /// Expects type id 35. HomeReportEntry and WorkRestSession both call this for their channel
        /// pairs.
        /// </summary>
        public WorkRestChannel ReadWorkRestChannel()
        {
            return ReadObject<WorkRestChannel>();
        }

        /// <summary>
        /// Ten doubles and the Unit string come first. Then come fourteen doubles in seven
        /// work/rest pairs (mode, median, standard deviation, peak, minimum, lower quartile and
        /// upper quartile), with the work value first in each pair.
        /// </summary>
        private WorkRestChannel ReadWorkRestChannelInternal()
        {
            return new WorkRestChannel
            {
                WorkAverage = ReadDouble(),
                WorkAverageDeviation = ReadDouble(),
                Peak = ReadDouble(),
                AverageOnset = ReadDouble(),
                ValidOnsets = ReadDouble(),
                RestAverage = ReadDouble(),
                RestAverageDeviation = ReadDouble(),
                Minimum = ReadDouble(),
                AverageRelease = ReadDouble(),
                ValidReleases = ReadDouble(),
                Unit = ReadString(),

                WorkMode = ReadDouble(),
                RestMode = ReadDouble(),

                WorkMedian = ReadDouble(),
                RestMedian = ReadDouble(),

                WorkStandardDeviation = ReadDouble(),
                RestStandardDeviation = ReadDouble(),

                WorkPeak = ReadDouble(),
                RestPeak = ReadDouble(),

                WorkMinimum = ReadDouble(),
                RestMinimum = ReadDouble(),

                WorkLowerQuartile = ReadDouble(),
                RestLowerQuartile = ReadDouble(),

                WorkUpperQuartile = ReadDouble(),
                RestUpperQuartile = ReadDouble()
            };
        }
    }
}
