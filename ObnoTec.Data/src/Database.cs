/*
 * Wraps the SQLite database for the application. It lists the model types that map to tables and
 * registers binary converters so that Sample and StimSample arrays are stored as byte blobs. It
 * builds new database files with their tables, a version row, standard lookup rows and a default
 * patient. It also moves older files forward one version step at a time. The text in the
 * single-row version table drives that chain: each step runs in its own transaction and writes its
 * target version last, so the next check in UpdateDatabase matches and the next step runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public class Database : ObnoTec.Data.SQLiteDatabase
    {
        /// <summary>
        /// Written into new files by CreateNewDatabase; it must equal the version set by the last
        /// step of the UpdateDatabase chain, so that new and upgraded files end in the same state.
        /// </summary>
        public static readonly string Version = "5.1.4";
        
        /// <summary>
        /// The order is meaningful: GetSessionType returns the index into this array. Reordering or
        /// inserting entries changes the numbers it returns. The array is also appended to
        /// DatabaseTypes, so each session type gets a table.
        /// </summary>
        public static readonly System.Type[] SessionTypes = new System.Type[]
            {
                typeof(OpenDisplaySession),
                typeof(EtsSession),
                typeof(TemplatesSession),
                typeof(WorkRestSession),
                typeof(DeviceSession),
                typeof(SimplexSession),
                typeof(RalveTroSession),
            };

        /// <summary>
        /// CreateNewDatabase creates the tables in this order and CheckDatabaseIntegrity reads them
        /// in this order. GameSession is listed here but not in SessionTypes, so it gets a table
        /// but GetSessionType returns -1 for it.
        /// </summary>
        public static readonly System.Type[] DatabaseTypes = new System.Type[] { typeof(ObnoTec.Models.User), typeof(ObnoTec.Models.Option), typeof(ObnoTec.Models.Patient), typeof(ObnoTec.Models.PainType), typeof(ObnoTec.Models.Referrer), typeof(ObnoTec.Models.Condition), typeof(ObnoTec.Models.DeviceReport), typeof(ObnoTec.Models.DeviceReportToSession), typeof(ObnoTec.Models.Template), typeof(ObnoTec.Models.HomeReportEntry), typeof(ObnoTec.Models.ProgressReport), typeof(ObnoTec.Models.ProgressReportToSession), typeof(ObnoTec.Models.Attachment), typeof(ObnoTec.Models.Period), typeof(ObnoTec.Models.SavedDevice), typeof(ObnoTec.Models.Sessions.GameSession), typeof(ObnoTec.Models.Graph), typeof(ObnoTec.Models.GraphMarker), typeof(ObnoTec.Models.GraphIndicator), typeof(ObnoTec.Models.GameStorage), typeof(ObnoTec.Models.ElectrodePlacement) }.Concat<System.Type>((IEnumerable<System.Type>)ObnoTec.Database.SessionTypes).ToArray<System.Type>();

        /// <summary>
        /// Shared instance for callers; nothing in this class assigns it.
        /// </summary>
        public static ObnoTec.Database Instance { get; set;}

        /// <summary>
        /// Runs before the class is first used, so the blob converters are registered before any
        /// Database is constructed or queried. Each pair maps an array to bytes through the Write
        /// method and maps bytes back through the Read method.
        /// </summary>
        static Database()
        {
            ObnoTec.Data.SQLiteDatabase.RegisterConverter<Sample[]>(x => ObnoTec.Database.WriteSamples((Sample[]) x), x => ObnoTec.Database.ReadSamples((byte[]) x));
            ObnoTec.Data.SQLiteDatabase.RegisterConverter<StimSample[]>(x => Database.WriteStimSamples((StimSample[])x), x => ObnoTec.Database.ReadStimSamples((byte[])x));
        }

        /// <summary>
        /// Bytes per Sample record: a 4-byte time, a 2-byte value and a 1-byte type, as read in
        /// InternalReadSamples.
        /// </summary>
        static int sampleLength = 7;
        /// <summary>
        /// Bytes per StimSample record: a 4-byte time, a 1-byte type and six 2-byte fields (4 + 1 +
        /// 12 = 17).
        /// </summary>
        static int stimSampleLength = 17;

        public Database(string file, string password = null) : base(file, password)
        {
        }
        
        /// <summary>
        /// Every table, the version row, the standard data and the default patient are written
        /// inside one transaction and committed together at the end. A failure partway leaves
        /// Commit unreached.
        /// </summary>
        public static void CreateNewDatabase(string databaseFile, string password, bool ralveTro)
        {
            using (var db = new ObnoTec.Database(databaseFile, password))
            {
                using (var transaction = db.BeginTransaction())
                {
                    foreach (var type in ObnoTec.Database.DatabaseTypes)
                        db.CreateTable(type);
                    db.CreateDatabaseVersionTable();
                    db.SetDatabaseVersion(ObnoTec.Database.Version);
                    db.InsertStandardData(ralveTro);
                    // Seeds one patient marked IsDefault so a new database already has a patient
                    // to select.
                    db.Insert(new Patient { PatientId = "0~", FirstName = "Bob", Surname = "Example", Sex = Sex.Male, IsDefault = true });
                    transaction.Commit();
                }
            }
        }

        public void CreateDatabaseVersionTable()
        {
            // One text column and no key; SetDatabaseVersion keeps it to a single row.
            Execute("CREATE TABLE version (number text)");
        }

        public string GetDatabaseVersion()
        {
            // UpdateDatabase compares this value as an exact string against each step's source
            // version.
            return QueryValue<string>("SELECT number FROM version");
        }

        public void SetDatabaseVersion(string version)
        {
            // Execute returns the affected row count. The update runs first and the insert only
            // runs when no row existed, so repeated calls keep exactly one row.
            if (Execute("UPDATE version SET number=?", version) == 0)
                Execute("INSERT INTO version (number) VALUES (?)", version);
        }

        /// <summary>
        /// Touches every mapped table by querying all its fields. Any failure, such as a missing
        /// table or column, is rethrown with a prefixed message and the original exception as
        /// InnerException.
        /// </summary>
        public void CheckDatabaseIntegrity()
        {
            try
            {
                foreach (var type in ObnoTec.Database.DatabaseTypes)
                    QueryAllFields(type);
            }
            catch(Exception x)
            {
                throw new ApplicationException("Database integrity check failed: " + x.Message, x);
            }
        }

        /// <summary>
        /// The flag picks one of two lists, 7 names or 11 names, and both start with "None". The
        /// rows are new objects without ids, ready to be inserted.
        /// </summary>
        public static IEnumerable<PainType> GetStandardPainTypes(bool ralveTro)
        {
            if(ralveTro)
                return new PainType[]
                {
                    new PainType { Name = "None" },
                    new PainType { Name = "Dysphagia" },
                    new PainType { Name = "Dysphonia" },
                    new PainType { Name = "Odynophagia" },
                    new PainType { Name = "SleepApnea" },
                    new PainType { Name = "FacialPalsy" },
                    new PainType { Name = "Other" },
                };
            return new PainType[]
            {
                new PainType { Name = "None" },
                new PainType { Name = "Aching" },
                new PainType { Name = "Miserable" },
                new PainType { Name = "Nagging" },
                new PainType { Name = "Pulling" },
                new PainType { Name = "Shooting" },
                new PainType { Name = "Stabbing" },
                new PainType { Name = "Tender" },
                new PainType { Name = "Throbbing" },
                new PainType { Name = "Tight" },
                new PainType { Name = "Tiring" },
            };
        }

        /// <summary>
        /// The flag picks 11 conditions or just the 2 placeholders. Both lists begin with "None"
        /// and "NotSelected".
        /// </summary>
        public static IEnumerable<Condition> GetStandardConditions(bool ralveTro)
        {
            if (ralveTro)
                return new Condition[]
                {
                    new Condition { Name = "None" },
                    new Condition { Name = "NotSelected" },
                    new Condition { Name = "Stroke" },
                    new Condition { Name = "Parkinsons" },
                    new Condition { Name = "MultipleSclerosis" },
                    new Condition { Name = "AmyotrophicLateralSclerosis" },
                    new Condition { Name = "HeadAndNeckCancer" },
                    new Condition { Name = "TraumaticBrainInjury" },
                    new Condition { Name = "DementiaAlzheimers" },
                    new Condition { Name = "Deconditioning" },
                    new Condition { Name = "Other" },
                };
            return new Condition[]
            {
                new Condition { Name = "None" },
                new Condition { Name = "NotSelected" },
            };
        }

        /// <summary>
        /// Inserts the pain types first, then the conditions. It opens no transaction of its own;
        /// CreateNewDatabase calls it inside its transaction.
        /// </summary>
        public void InsertStandardData(bool ralveTro)
        {
            var painTypes = ObnoTec.Database.GetStandardPainTypes(ralveTro);
            var conditions = ObnoTec.Database.GetStandardConditions(ralveTro);
            foreach(var x in painTypes)
                Insert(x);
            foreach(var x in conditions)
                Insert(x);
        }

        /// <summary>
        /// Lazily maps each session type to its table name, in SessionTypes order.
        /// </summary>
        public static IEnumerable<string> GetSessionTables()
        {
            return ObnoTec.Database.SessionTypes.Select(new System.Func<System.Type, string>(t => ObnoTec.Data.TypeDescription.Get(t).TableName));
        }

        /// <summary>
        /// Matches the exact runtime type, not base types. For example, a DeviceSession gives 4,
        /// while a GameSession or any unlisted subclass gives -1.
        /// </summary>
        public static int GetSessionType(Session s)
        {
            var type = s.GetType();
            for (var i = 0; i < ObnoTec.Database.SessionTypes.Length; ++i)
                if (ObnoTec.Database.SessionTypes[(int)i] == type)
                    return i;
            return -1;
        }

        #region OLD DATABASE SUPPORT
            /// <summary>
            /// Row shape of the Templates table before 5.0.33; UpdateFrom_5_0_5_To_5_0_33 reads it
            /// after renaming that table to OldTemplates.
            /// </summary>
            private class OldTemplate
            {
                public long Id { get; set; }
                public long AuthorId { get; set; }
                public string Name { get; set; }
                public DateTime Date { get; set; }
                public double LineWidth { get; set; }
                public TimeSpan Length { get; set; }
                public Sample[] Channel1 { get; set; }
                public Sample[] Channel2 { get; set; }
            }
        #endregion
        #region Samples
            /// <summary>
            /// Reads length records of 7 bytes each. A length of 0 returns null instead of an empty
            /// array, so an empty array written out reads back as null.
            /// </summary>
            private static Sample[] InternalReadSamples(BinaryReader reader, int length)
            {
                if (length == 0)
                    return null;
                var samples = new Sample[length];
                for (var i = 0; i < length; ++i)
                {
                    var time = reader.ReadUInt32();
                    var value = reader.ReadUInt16();
                    var type = (SampleType)reader.ReadByte();
                    samples[i] = Sample.Create(time, value, type);
                }
                return samples;
            }

            /// <summary>
            /// A null array writes nothing. The null test sits in the loop condition, so no
            /// separate branch is needed.
            /// </summary>
            private static void InternalWriteSamples(BinaryWriter writer, Sample[] samples)
            {
                for (var i = 0; samples != null && i < samples.Length; ++i)
                {
                    var s = samples[i];
                    writer.Write(s.time);
                    writer.Write(s.value);
                    writer.Write((byte)s.Type);
                }
            }
            
            /// <summary>
            /// The record count is the byte length divided by 7, and the integer division drops any
            /// trailing partial record; for example, 15 bytes give 2 samples and the last byte is
            /// ignored.
            /// </summary>
            public static Sample[] ReadSamples(byte[] bytes)
            {
                if (bytes == null)
                    return null;
                using (var reader = new BinaryReader(new MemoryStream(bytes)))
                    return InternalReadSamples(reader, bytes.Length / sampleLength);
            }
            
            /// <summary>
            /// Stream form: it reads an Int32 count prefix, matching WriteSamples(BinaryWriter),
            /// which writes 0 for null. A count of 0 therefore returns null.
            /// </summary>
            public static Sample[] ReadSamples(BinaryReader reader)
            {
                int length = reader.ReadInt32();
                return InternalReadSamples(reader, length);
            }
            
            /// <summary>
            /// The buffer is sized exactly and the MemoryStream wraps a fixed array, so each record
            /// written must take exactly 7 bytes in the layout InternalReadSamples expects.
            /// </summary>
            public static byte[] WriteSamples(Sample[] samples)
            {
                if (samples == null)
                    return null;
                var bytes = new byte[samples.Length * sampleLength];
                using (var writer = new BinaryWriter(new MemoryStream(bytes)))
                    InternalWriteSamples(writer, samples);
                return bytes;
            }
            
            /// <summary>
            /// Writes the count first so ReadSamples(BinaryReader) knows how many records follow in
            /// a shared stream.
            /// </summary>
            public static void WriteSamples(BinaryWriter writer, Sample[] samples)
            {
                writer.Write(samples == null ? 0 : samples.Length);
                InternalWriteSamples(writer, samples);
            }
            
            /// <summary>
            /// Each record is decoded in the order WriteStimSamples writes it. Time is stored in
            /// units of 0.0001 and the ramps in units of 0.1; for example, a raw time of 25000
            /// reads as 2.5.
            /// </summary>
            public static StimSample[] ReadStimSamples(byte[] bytes)
            {
                if (bytes == null)
                    return null;
                var samples = new StimSample[bytes.Length / stimSampleLength];
                using (var reader = new BinaryReader(new MemoryStream(bytes)))
                {
                    for (var i = 0; i < samples.Length; ++i)
                    {
                        StimSample s = default(StimSample);
                        s.Time = reader.ReadUInt32() * 0.0001;
                        s.Type = (StimType)reader.ReadByte();
                        s.MinRate = reader.ReadUInt16();
                        s.MaxRate = reader.ReadUInt16();
                        s.MinWidth = reader.ReadUInt16();
                        s.MaxWidth = reader.ReadUInt16();
                        s.RampUp = reader.ReadUInt16() * 0.1;
                        s.RampDown = reader.ReadUInt16() * 0.1;
                        samples[i] = s;
                    }
                }
                return samples;
            }

            /// <summary>
            /// The scaled casts truncate: a Time of 2.5 is stored as 25000, and a RampUp of 1.55
            /// becomes 15 and reads back as 1.5. Null gives null, and an empty array gives an empty
            /// blob.
            /// </summary>
            public static byte[] WriteStimSamples(StimSample[] samples)
            {
                if (samples == null)
                    return null;
                var bytes = new byte[samples.Length * stimSampleLength];
                using (var writer = new BinaryWriter(new MemoryStream(bytes)))
                {
                    for (var i = 0; i < samples.Length; ++i)
                    {
                        var s = samples[i];
                        writer.Write((uint)(s.Time * 10000.0));
                        writer.Write((byte)s.Type);
                        writer.Write((ushort)s.MinRate);
                        writer.Write((ushort)s.MaxRate);
                        writer.Write((ushort)s.MinWidth);
                        writer.Write((ushort)s.MaxWidth);
                        writer.Write((ushort)(s.RampUp * 10.0));
                        writer.Write((ushort)(s.RampDown * 10.0));
                    }
                }
                return bytes;
            }
        #endregion
        #region Update
            /// <summary>
            /// Each step runs only when the stored version equals its source version exactly. The
            /// version is re-read after every step, so a file at "5.0" passes through the whole
            /// chain in one call. A version not listed here, including the current "5.1.4", makes
            /// no change. New steps must be appended in chain order.
            /// </summary>
            public void UpdateDatabase()
            {
                if (GetDatabaseVersion() == "5.0")
                    UpdateFrom_5_0_To_5_0_4();
                if (GetDatabaseVersion() == "5.0.4")
                    UpdateFrom_5_0_4_To_5_0_5();
                if (GetDatabaseVersion() == "5.0.5")
                    UpdateFrom_5_0_5_To_5_0_33();
                if (GetDatabaseVersion() == "5.0.33")
                    UpdateFrom_5_0_33_To_5_0_40();
                if (GetDatabaseVersion() == "5.0.40")
                    UpdateFrom_5_0_40_To_5_0_47();
                if (GetDatabaseVersion() == "5.0.47")
                    UpdateFrom_5_0_47_To_5_0_49();
                if (GetDatabaseVersion() == "5.0.49")
                    UpdateFrom_5_0_49_To_5_0_51();
                if (GetDatabaseVersion() == "5.0.51")
                    UpdateFrom_5_0_51_To_5_0_53();
                if (GetDatabaseVersion() == "5.0.53")
                    UpdateFrom_5_0_53_To_5_0_67();
                if (GetDatabaseVersion() == "5.0.67")
                    UpdateFrom_5_0_67_To_5_0_68();
                if (GetDatabaseVersion() == "5.0.68")
                    UpdateFrom_5_0_68_To_5_0_95();
                if (GetDatabaseVersion() == "5.0.95")
                    UpdateFrom_5_0_95_To_5_0_97();
                if (GetDatabaseVersion() == "5.0.97")
                    UpdateFrom_5_0_97_To_5_0_98();
                if (GetDatabaseVersion() == "5.0.98")
                    UpdateFrom_5_0_98_To_5_0_114();
                if (GetDatabaseVersion() == "5.0.114")
                    UpdateFrom_5_0_114_To_5_0_118();
                if (GetDatabaseVersion() == "5.0.118")
                    UpdateFrom_5_0_118_To_5_0_119();
                if(GetDatabaseVersion() == "5.0.119")
                    UpdateFrom_5_0_119_To_5_1_4();
            }

            /// <summary>
            /// Each step follows the same pattern: schema changes, then SetDatabaseVersion, then
            /// Commit. The stored version therefore advances only together with that step's
            /// changes.
            /// </summary>
            private void UpdateFrom_5_0_To_5_0_4()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(Attachment));
                    // The dictionary pairs an old column name with the name the current Graph
                    // mapping uses.
                    UpdateTable(typeof(Graph), new Dictionary<string, string> { { "templatelinewidth", "settings_templatelinewidth" } });
                    SetDatabaseVersion("5.0.4");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_4_To_5_0_5()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(GraphMarker));
                    UpdateTable(typeof(Graph));
                    // Turns on both thresholds and marker visibility for every existing graph row
                    // once the table matches the model.
                    Execute("UPDATE graphs SET settings_threshold1enabled=1, settings_threshold2enabled=1, settings_markersvisible=1");
                    // The old table names are renamed to the names the current model types map to.
                    // Then the report id column gets its new name.
                    RenameTable("MyoReports", this.TableName<DeviceReport>());
                    RenameTable("MyoSessions", this.TableName<DeviceSession>());
                    RenameTable("MyoReportToSessions", this.TableName<DeviceReportToSession>());
                    UpdateTable(typeof(DeviceReportToSession), new Dictionary<string, string> { { "MyoReportId", "ReportId" } });
                    SetDatabaseVersion("5.0.5");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_5_To_5_0_33()
            {
                using (var transaction = BeginTransaction())
                {
                    // The old table is moved aside so the new Template table can take its name.
                    // The old rows are converted and the moved table is dropped at the end.
                    RenameTable("Templates", "OldTemplates");
                    CreateTable(typeof(Period));
                    CreateTable(typeof(Template));
                    foreach (var template in QueryAll<OldTemplate>())
                    {
                        var t = new Template();
                        t.AuthorId = template.AuthorId;
                        t.Name = template.Name;
                        t.Date = template.Date;
                        t.LineWidth = template.LineWidth;
                        // Converted templates get one trial and a vertical scale of 10 on both
                        // axes.
                        t.Trials = 1;
                        t.ScaleY = 10.0;
                        t.ScaleY2 = 10.0;
                        var maxCh1Time = template.Channel1 == null || template.Channel1.Length == 0 ? 0.0 : template.Channel1.Max(s => s.Time);
                        var maxCh2Time = template.Channel2 == null || template.Channel2.Length == 0 ? 0.0 : template.Channel2.Max(s => s.Time);
                        // The time scale is the latest sample time over both channels, but at
                        // least 1.0. For example, a Channel1 maximum of 4 and a Channel2 maximum
                        // of 6 give 6.
                        var maxTime = Math.Max(Math.Max(maxCh1Time, maxCh2Time), 1.0); // avoid 0
                        t.ScaleX = maxTime;
                        if(template.Channel1 != null && template.Channel1.Length != 0)
                        {
                            var maxValue = template.Channel1.Max(s => s.Value);
                            // Times are divided by the shared time scale and values by this
                            // channel's own maximum value. With a time scale of 6 and a peak of
                            // 200, a sample (3, 50) becomes (0.5, 0.25). An empty or null channel
                            // stays unset.
                            t.Channel1 = template.Channel1.Select(s => new Sample(s.Time / maxTime, s.Value / maxValue, s.Type)).ToArray();
                        }
                        if(template.Channel2 != null && template.Channel2.Length != 0)
                        {
                            var maxValue = template.Channel2.Max(s => s.Value);
                            t.Channel2 = template.Channel2.Select(s => new Sample(s.Time / maxTime, s.Value / maxValue, s.Type)).ToArray();
                        }
                        Insert(t);
                    }
                    Execute("DROP TABLE OldTemplates");
                    SetDatabaseVersion("5.0.33");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_33_To_5_0_40()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(SavedDevice));
                    SetDatabaseVersion("5.0.40");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_40_To_5_0_47()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(GameSession));
                    SetDatabaseVersion("5.0.47");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_47_To_5_0_49()
            {
                using (var transaction = BeginTransaction())
                {
                    UpdateTable(typeof(WorkRestSession));
                    SetDatabaseVersion("5.0.49");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_49_To_5_0_51()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(GraphIndicator));
                    SetDatabaseVersion("5.0.51");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_51_To_5_0_53()
            {
                using (var transaction = BeginTransaction())
                {
                    UpdateTable(typeof(ProgressReport));
                    UpdateTable(typeof(OpenDisplaySession));
                    UpdateTable(typeof(EtsSession));
                    UpdateTable(typeof(TemplatesSession));
                    UpdateTable(typeof(WorkRestSession));
                    UpdateTable(typeof(DeviceSession));
                    UpdateTable(typeof(GameSession));
                    SetDatabaseVersion("5.0.53");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_53_To_5_0_67()
            {
                using (var transaction = BeginTransaction())
                {
                    UpdateTable(typeof(GraphMarker));
                    CreateTable(typeof(SimplexSession));
                    SetDatabaseVersion("5.0.67");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_67_To_5_0_68()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(GameStorage));
                    SetDatabaseVersion("5.0.68");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_68_To_5_0_95()
            {
                using (var transaction = BeginTransaction())
                {
                    UpdateTable(typeof(User));
                    SetDatabaseVersion("5.0.95");
                    transaction.Commit();
                }
            }
            private void UpdateFrom_5_0_95_To_5_0_97()
            {
                using (var transaction = BeginTransaction())
                {
                    CreateTable(typeof(RalveTroSession));
                    CreateTable(typeof(ElectrodePlacement));
                    SetDatabaseVersion("5.0.97");
                    transaction.Commit();
                }
            }
            private void UpdateFrom_5_0_97_To_5_0_98()
            {
                using (var transaction = BeginTransaction())
                {
                    UpdateTable(typeof(OpenDisplaySession));
                    UpdateTable(typeof(EtsSession));
                    UpdateTable(typeof(TemplatesSession));
                    UpdateTable(typeof(WorkRestSession));
                    UpdateTable(typeof(DeviceSession));
                    UpdateTable(typeof(SimplexSession));
                    UpdateTable(typeof(RalveTroSession), new Dictionary<string, string> { { "WeightLbs", "PatientWeight" } });
                    SetDatabaseVersion("5.0.98");
                    transaction.Commit();
                }
            }
            
            private void UpdateFrom_5_0_98_To_5_0_114()
            {
                using (var transaction = BeginTransaction())
                {
                    // Loads only the three columns needed and updates each row by id, so the other
                    // graph columns are left untouched.
                    var graphs = this.Query<Graph>("SELECT id, settings_scaley, settings_templatelinewidth FROM graphs");
                    foreach (var graph in graphs)
                    {
                        var newLinewidth = graph.Settings.TemplateLineWidth / 800 * graph.Settings.ScaleY;
                        Execute("UPDATE graphs SET settings_templatelinewidth=? WHERE id=?", newLinewidth, graph.Id);
                    }

                    var templates = this.Query<Template>("SELECT id, linewidth, scaley FROM templates");
                    foreach (var template in templates)
                    {
                        // Rescales the old width relative to the vertical scale; for example, a
                        // width of 400 with ScaleY 10 becomes 400 / 800 * 10 = 5.
                        var newLinewidth = template.LineWidth / 800 * template.ScaleY;
                        Execute("UPDATE templates SET linewidth=? WHERE id=?", newLinewidth, template.Id);
                    }

                    SetDatabaseVersion("5.0.114");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_114_To_5_0_118()
            {
                using (var transaction = BeginTransaction())
                {
                    var types = new System.Type[] {
                        typeof(DeviceSession),
                        typeof(EtsSession),
                        typeof(OpenDisplaySession),
                        typeof(TemplatesSession),
                        typeof(WorkRestSession),
                        typeof(RalveTroSession),
                        typeof(HomeReportEntry),
                    };
                    foreach (var type in types)
                    {
                        UpdateTable(type);
                        // After UpdateTable aligns each table with its model, both channel units
                        // are set to µV on every existing row. The table name comes from the type
                        // mapping and is interpolated into the SQL.
                        Execute($"UPDATE {ObnoTec.Data.TypeDescription.Get(type).TableName} SET channel1_unit = 'µV', channel2_unit = 'µV'");
                    }
                    // GameSession has a single unit column rather than one per channel, so it is
                    // handled separately.
                    UpdateTable(typeof(GameSession));
                    Execute($"UPDATE {ObnoTec.Data.TypeDescription.Get(typeof(GameSession)).TableName} SET unit = 'µV'");
                    SetDatabaseVersion("5.0.118");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_118_To_5_0_119()
            {
                using (var transaction = BeginTransaction())
                {
                    var type = typeof(SimplexSession);
                    UpdateTable(type);
                    // Same unit backfill as the previous step, applied to the single unit column
                    // of SimplexSession.
                    Execute($"UPDATE {ObnoTec.Data.TypeDescription.Get(type).TableName} SET unit = 'µV'");
                    SetDatabaseVersion("5.0.119");
                    transaction.Commit();
                }
            }

            private void UpdateFrom_5_0_119_To_5_1_4()
            {
                using (var transaction = BeginTransaction())
                {
                    var type = typeof(User);
                    // Brings only the User table in line with its model before the version is set
                    // to the current value.
                    UpdateTable(type);
                    SetDatabaseVersion("5.1.4");
                    transaction.Commit();
                }
            }
        #endregion
    }
}
