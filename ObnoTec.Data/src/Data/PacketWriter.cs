/*
 * Serializes data models into a little-endian binary stream. Write(IPacketable) looks up the
 * object's exact runtime type in typeIds, writes that number as a 4-byte int, then calls the
 * writer at the same index in typeWriters, which casts the object and writes its fields in a fixed
 * order. Nested models go back through Write(IPacketable), so an object graph is written
 * depth-first. Null models and arrays are written as -1 and null strings as a false flag. Whatever
 * reads this data must read the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Data
{
    public class PacketWriter : BinaryWriter
    {
        /// <summary>
        /// The default target is a growable MemoryStream that starts with 64 bytes of capacity;
        /// GetMemoryStream hands it back.
        /// </summary>
        public PacketWriter() : this(new MemoryStream(64))
        {
        }

        /// <summary>
        /// The base constructor is called without leaveOpen, so disposing this writer also disposes
        /// the stream.
        /// </summary>
        public PacketWriter(Stream stream) : base(stream)
        {
            // Index i here must be the writer for the type that typeIds maps to i; a new type must
            // be added to both at the same position, or objects are written with the wrong fields.
            typeWriters = new Action<object>[]
            {
                WriteAttachment,
                WriteCondition,
                WriteElectrodePlacement,
                WriteGameStorage,
                WriteGraphSettings,
                WriteGraph,
                WriteGraphIndicator,
                WriteGraphMarker,
                WriteHomeReportEntry,
                WriteDeviceReportToSession,
                WriteDeviceReport,
                WriteOption,
                WritePainType,
                WritePatient,
                WritePeriod,
                WriteProgressReportToSession,
                WriteProgressReport,
                WriteReferrer,
                WriteSavedDevice,
                WriteSession,
                WriteTemplate,
                WriteUser,
                WriteEtsSession,
                WriteDeviceSession,
                WriteGameSession,
                WriteOpenDisplaySession,
                WriteSimplexSession,
                WriteTemplatesSession,
                WriteRalveTroSession,
                WriteWorkRestSession,
                WriteEtsChannel,
                WriteDeviceChannel,
                WriteOpenDisplayChannel,
                WriteTemplatesChannel,
                WriteRalveTroChannel,
                WriteWorkRestChannel
            };
        }

        /// <summary>
        /// Only valid with the parameterless constructor or another MemoryStream; any other stream
        /// makes the cast throw InvalidCastException.
        /// </summary>
        public MemoryStream GetMemoryStream() => (MemoryStream)BaseStream;

        /// <summary>
        /// Overrides BinaryWriter's string form, so every string written here, model fields
        /// included, gets a presence flag first.
        /// </summary>
        public override void Write(string text)
        {
            // The flag is a single byte: 1 when present and 0 for null.
            base.Write(text != null);

            if (text != null)
            {
                // BinaryWriter writes a 7-bit encoded byte count and then the bytes, UTF-8 by
                // default; so "ab" gives 01 02 61 62 in all, an empty string gives 01 00, and null
                // gives just 00.
                base.Write(text);
            }
        }

        /// <summary>
        /// Only Ticks goes out, as an 8-byte long; DateTime.Kind is not written, so a UTC value and
        /// a local one with the same clock reading are written alike.
        /// </summary>
        public void Write(DateTime value) => Write(value.Ticks);

        /// <summary>
        /// Likewise 8 bytes of ticks, so 1.5 seconds goes out as 15000000.
        /// </summary>
        public void Write(TimeSpan value) => Write(value.Ticks);

        public void WriteByteArray(byte[] array)
        {
            if (array == null)
            {
                // -1 is an int, so null costs the four bytes FF FF FF FF; a real array's length is
                // never negative, so a reader can tell the two apart.
                Write(-1);
                return;
            }
            Write(array.Length);
            // This is BinaryWriter.Write(byte[]), which writes raw bytes with no length, so the
            // count above is the only prefix: {7, 8} becomes 02 00 00 00 07 08.
            Write(array);
        }

        /// <summary>
        /// Same null and length prefix as WriteByteArray, then each element through action; the
        /// caller's lambda picks the Write overload for T at compile time.
        /// </summary>
        public void WriteArray<T>(T[] array, Action<T> action)
        {
            if (array == null)
            {
                Write(-1);
                return;
            }
            // An empty array writes only the 4-byte count 0.
            Write(array.Length);
            for (int x = 0; x < array.Length; x++)
            {
                action(array[x]);
            }
        }

        public void Write(IPacketable item)
        {
            if (item == null)
            {
                Write(-1);
                return;
            }
            // GetType gives the exact runtime type, so a subclass missing from typeIds throws
            // KeyNotFoundException even when its base type is listed.
            Type type = item.GetType();
            int id = typeIds[type];
            // Ids start at 0, so -1 above stays unique as the null marker.
            Write(id);
            // The writer runs after the id is written, so a writer that throws leaves the id and
            // any fields already written in the stream.
            typeWriters[id](item);
        }

        /// <summary>
        /// Written without a type id or null marker, so a reader must know from context that a
        /// StimSample follows; Type goes out as a 4-byte int.
        /// </summary>
        public void Write(StimSample item)
        {
            Write(item.Time);
            Write((int)item.Type);
            Write(item.MinRate);
            Write(item.MaxRate);
            Write(item.MinWidth);
            Write(item.MaxWidth);
            Write(item.RampUp);
            Write(item.RampDown);
        }

        /// <summary>
        /// Like StimSample, a Sample has no id prefix: time and value come first, then Type as an
        /// int.
        /// </summary>
        public void Write(Sample item)
        {
            Write(item.time);
            Write(item.value);
            Write((int)item.Type);
        }

        private void WriteAttachment(object o)
        {
            // Each writer casts first, so an object of an unrelated type throws
            // InvalidCastException before anything is written.
            var model = (Attachment)o;

            Write(model.Id);
            Write(model.SessionId);
            Write(model.SessionType);
            Write(model.Name);
            // Contents goes through WriteByteArray, so a null attachment body and an empty one
            // stay distinct: -1 versus 0.
            WriteByteArray(model.Contents);
        }

        private void WriteCondition(object o)
        {
            var model = (Condition)o;

            Write(model.Id);
            Write(model.Name);
        }
        private void WriteElectrodePlacement(object o)
        {
            var model = (ElectrodePlacement)o;

            Write(model.Id);
            Write(model.SessionId);
            Write(model.SessionType);
            // The four electrode positions follow as X, Y pairs, the two minus electrodes before
            // the two plus ones.
            Write(model.Image);
            Write(model.Minus1X);
            Write(model.Minus1Y);
            Write(model.Minus2X);
            Write(model.Minus2Y);
            Write(model.Plus1X);
            Write(model.Plus1Y);
            Write(model.Plus2X);
            Write(model.Plus2Y);
        }

        private void WriteGameStorage(object o)
        {
            var model = (GameStorage)o;

            Write(model.Id);
            Write(model.PatientId);
            Write(model.Game);
            Write(model.Storage);
        }

        private void WriteGraphSettings(object o)
        {
            var model = (GraphSettings)o;

            // No Id is written for graph settings, unlike most models here.
            Write(model.TemplateLineWidth);
            Write(model.Offset);
            Write(model.ScaleX);
            Write(model.ScaleY);
            Write(model.ScaleY2);
            // Enums are cast to int, so each takes four bytes whatever its underlying type, and
            // the reader must cast it back.
            Write((int)model.ViewMode);
            Write(model.Threshold1Enabled);
            Write(model.Threshold2Enabled);
            Write(model.MarkersVisible);
        }

        private void WriteGraph(object o)
        {
            var model = (Graph)o;

            // Id leads; then the EMG, threshold and template arrays, each for channel 1 and then
            // channel 2, then the four stimulation tracks and StimParams.
            Write(model.Id);
            // Each of the eleven arrays carries its own null or length prefix, so an absent
            // channel costs four bytes and shifts nothing else.
            WriteArray(model.Channel1Emg, x => Write(x));
            WriteArray(model.Channel2Emg, x => Write(x));
            WriteArray(model.Channel1Threshold, x => Write(x));
            WriteArray(model.Channel2Threshold, x => Write(x));
            WriteArray(model.Channel1Template, x => Write(x));
            WriteArray(model.Channel2Template, x => Write(x));

            WriteArray(model.Stim1, x => Write(x));
            WriteArray(model.Stim2, x => Write(x));
            WriteArray(model.Stim3, x => Write(x));
            WriteArray(model.Stim4, x => Write(x));
            WriteArray(model.StimParams, x => Write(x));

            // Settings, and the markers and indicators after it, are models, so each carries its
            // type id (4, 7 and 6) or -1 when missing.
            Write(model.Settings);
            WriteArray(model.Markers, x => Write(x));
            WriteArray(model.Indicators, x => Write(x));
        }

        private void WriteGraphIndicator(object o)
        {
            var model = (GraphIndicator)o;

            Write(model.Id);
            Write(model.GraphId);
            Write(model.Value);
            Write(model.Comments);
        }

        private void WriteGraphMarker(object o)
        {
            var model = (GraphMarker)o;

            Write(model.Id);
            Write(model.GraphId);
            Write(model.Comments);
            Write(model.StartTime);
            Write(model.EndTime);
            Write((int)model.Type);
        }

        private void WriteHomeReportEntry(object o)
        {
            var model = (HomeReportEntry)o;

            // Scalar figures come first and the entry's sessions last.
            Write(model.Id);
            Write(model.PatientId);
            Write(model.Date);
            Write(model.Channel1);
            Write(model.Channel2);
            Write(model.AverageThreshold);
            Write(model.AverageScore);
            Write(model.EtsStimTime);
            Write(model.AveragemA1);
            Write(model.AveragemA2);
            Write(model.AveragemA3);
            Write(model.AveragemA4);
            Write(model.Stim1);
            Write(model.Stim2);
            Write(model.Stim3);
            Write(model.Stim4);
            Write(model.EtsTime);
            Write(model.EmgTime);
            Write(model.StimTime);
            Write(model.SessionTime);
            // Each session is written with its own type id, so each element's concrete kind
            // travels with it.
            WriteArray(model.Sessions, x => Write(x));
        }

        private void WriteDeviceReportToSession(object o)
        {
            var model = (DeviceReportToSession)o;

            Write(model.Id);
            Write(model.SessionId);
            Write(model.ReportId);
        }

        private void WriteDeviceReport(object o)
        {
            var model = (DeviceReport)o;

            Write(model.Id);
            Write(model.PatientId);
            Write(model.Number);
            Write(model.Date);
            Write(model.Comments);
            // The full Patient model is written after PatientId, so both the id and the nested
            // record go out.
            Write(model.Patient);
            WriteArray(model.Sessions, x => Write(x));
            // SessionNumbers goes through WriteArray here, with its own null or length prefix.
            WriteArray(model.SessionNumbers, x => Write(x));
        }

        private void WriteOption(object o)
        {
            var model = (Option)o;

            // Option writes only its Key and Value, with no Id.
            Write(model.Key);
            Write(model.Value);
        }

        private void WritePainType(object o)
        {
            var model = (PainType)o;

            Write(model.Id);
            Write(model.Name);
        }

        private void WritePatient(object o)
        {
            var model = (Patient)o;

            // Both Id and PatientId are written; each string gets its presence flag, so a missing
            // optional detail costs one byte.
            Write(model.Id);
            Write(model.PatientId);
            Write(model.FirstName);
            Write(model.Surname);
            Write((int)model.Sex);
            Write(model.DateOfBirth);
            Write(model.HospitalNumber);
            Write(model.NhsNumber);
            Write(model.Address);
            Write(model.PostCode);
            Write(model.Country);
            Write(model.HomePhone);
            Write(model.WorkPhone);
            Write(model.Notes);
            Write(model.IsDefault);
        }

        private void WritePeriod(object o)
        {
            var model = (Period)o;

            Write(model.Id);
            Write(model.AuthorId);
            Write(model.Name);
            Write(model.Date);
            WriteArray(model.Samples, x => Write(x));
            // The Author model follows the samples, with its own type id or -1.
            Write(model.Author);
        }

        private void WriteProgressReportToSession(object o)
        {
            var model = (ProgressReportToSession)o;

            Write(model.Id);
            Write(model.SessionId);
            Write(model.ProgressReportId);
        }

        private void WriteProgressReport(object o)
        {
            var model = (ProgressReport)o;

            Write(model.Id);
            Write(model.Number);
            Write(model.Date);
            Write(model.PatientId);
            Write(model.ReferrerId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.ReferralDate);
            Write(model.InitialTreatmentDate);
            Write(model.InitialAssessmentDate);
            Write(model.FinalAssessmentDate);
            Write(model.ProblemsIdentifiedByTherapist);
            Write(model.InitialAssessmentComments);
            Write(model.FinalAssessmentComments);
            Write(model.PrincipalTreatments);
            Write(model.PrioritiesAndPatientGoals);
            Write(model.CommentsRe);
            Write((int)model.ViewMode);
            // The four related models follow the scalar fields, each with its type id or -1,
            // before the session array.
            Write(model.Patient);
            Write(model.Referrer);
            Write(model.Therapist);
            Write(model.Condition);
            WriteArray(model.Sessions, x => Write(x));
            Write(model.SessionNumbers);
        }

        private void WriteReferrer(object o)
        {
            var model = (Referrer)o;

            Write(model.Id);
            Write(model.Name);
            Write(model.Phone);
            Write(model.Address);
        }

        private void WriteSavedDevice(object o)
        {
            var model = (SavedDevice)o;

            Write(model.Id);
            Write(model.Address);
            Write(model.Pin);
            Write(model.Name);
            Write(model.LastSeen);
            Write(model.LastConnected);
        }

        private void WriteSession(object o)
        {
            var model = (Session)o;

            // Base session layout; the seven session writers below repeat this exact sequence,
            // from Id to Attachments, after their own fields, so a change here must be made in all
            // eight places.
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            // Graph nests all its sample arrays, so a session with a graph carries its recorded
            // data along with it.
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteTemplate(object o)
        {
            var model = (Template)o;

            // Unlike in the session writers, Channel1 and Channel2 here go through WriteArray, so
            // each is a length-prefixed array.
            Write(model.Id);
            Write(model.AuthorId);
            Write(model.Name);
            Write(model.Date);
            Write(model.LineWidth);
            Write(model.Trials);
            Write(model.ScaleX);
            Write(model.ScaleY);
            Write(model.ScaleY2);
            Write(model.Channel1Name);
            Write(model.Channel2Name);
            WriteArray(model.Channel1, x => Write(x));
            WriteArray(model.Channel2, x => Write(x));
            Write(model.Author);
        }

        private void WriteUser(object o)
        {
            var model = (User)o;

            Write(model.Id);
            Write(model.Login);
            Write(model.Password);
            Write(model.PasswordPbkdf2);
            Write(model.Name);
            Write(model.IdNumber);
            Write(model.Address);
            Write(model.PostCode);
            Write(model.Country);
            Write(model.Phone);
            Write(model.SecretQuestion);
            Write(model.SecretAnswer);
            Write(model.LastTemplateId);
            Write(model.EnteredPassword);
        }

        private void WriteEtsSession(object o)
        {
            var model = (EtsSession)o;

            // Own fields come first: the two channels, each with its channel type id, then the
            // stimulation settings and results.
            Write(model.Channel1);
            Write(model.Channel2);
            Write(model.WorkTime);
            Write(model.RestTime);
            Write(model.StimTime);
            Write(model.Trials);
            Write(model.ElectrodeDischargeTime);
            Write(model.Rate);
            Write(model.Width);
            Write(model.RampUpDown);
            Write(model.AverageTargetThreshold);
            Write(model.AverageScore);
            // From here on the layout matches WriteSession exactly.
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteDeviceSession(object o)
        {
            var model = (DeviceSession)o;

            // The channels again lead, followed by the device figures; the shared session tail
            // starts at Id.
            Write(model.Channel1);
            Write(model.Channel2);
            Write(model.ClinicalMode);
            Write(model.Program);
            Write(model.AverageScore);
            Write(model.AveragemA1);
            Write(model.AveragemA2);
            Write(model.AveragemA3);
            Write(model.AveragemA4);
            Write(model.Stim1);
            Write(model.Stim2);
            Write(model.Stim3);
            Write(model.Stim4);
            Write(model.EtsTime);
            Write(model.EmgTime);
            Write(model.StimTime);
            Write(model.EtsStimTime);
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteGameSession(object o)
        {
            var model = (GameSession)o;

            // Unlike the other session writers, this one has its own layout with no shared tail:
            // no GraphId, condition, pain type, related models or attachments.
            Write(model.Id);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.Number);
            Write(model.Date);
            Write(model.Duration);
            Write(model.Game);
            Write(model.Device);
            Write(model.Score);
            Write(model.ScoreValue);
            Write((int)model.Difficulty);
            Write(model.LowEmg);
            Write(model.MaxEmg);
            Write(model.Notes);
            Write(model.Unit);
        }

        private void WriteOpenDisplaySession(object o)
        {
            var model = (OpenDisplaySession)o;

            // Only the two channels come before the shared tail.
            Write(model.Channel1);
            Write(model.Channel2);
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteSimplexSession(object o)
        {
            var model = (SimplexSession)o;

            // These eleven figures match the first eleven of WriteDeviceChannel, but here
            // SessionCount and Unit follow them.
            Write(model.WorkAverage);
            Write(model.WorkAverageDeviation);
            Write(model.Peak);
            Write(model.AverageOnset);
            Write(model.ValidOnsets);
            Write(model.RestAverage);
            Write(model.RestAverageDeviation);
            Write(model.Minimum);
            Write(model.AverageRelease);
            Write(model.ValidReleases);
            Write(model.AverageThreshold);
            Write(model.SessionCount);
            // Unit is the last own field before the shared tail begins at Id.
            Write(model.Unit);
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteTemplatesSession(object o)
        {
            var model = (TemplatesSession)o;

            // Same shape as OpenDisplaySession: two channels, then the shared tail.
            Write(model.Channel1);
            Write(model.Channel2);
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteRalveTroSession(object o)
        {
            var model = (RalveTroSession)o;

            Write(model.Channel1);
            Write(model.Channel2);
            // Mode, channel mode and flags go out as 4-byte ints; the field order matches
            // SessionStatistics from Type to AvgStim4, but the byte sizes follow this model's own
            // field types.
            Write((int)model.Type);
            Write((int)model.ChannelMode);
            Write((int)model.Flags);
            Write(model.PulseWidth);
            Write(model.Frequency);
            Write(model.WorkTime);
            Write(model.EvenWorkTime);
            Write(model.RestTime);
            Write(model.RampUp);
            Write(model.RampDown);
            Write(model.Delay);
            Write(model.HoldTime);
            Write(model.StimTime);
            Write(model.Thrs1);
            Write(model.Thrs2);
            Write(model.TrialsGoal);
            Write(model.TrialsAchieved);
            Write(model.AverageTriggerTime);
            Write(model.TriggeredTrials);
            Write(model.AvgStim1);
            Write(model.AvgStim2);
            Write(model.AvgStim3);
            Write(model.AvgStim4);
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteWorkRestSession(object o)
        {
            var model = (WorkRestSession)o;

            Write(model.Channel1);
            Write(model.Channel2);
            // WorkRest results follow the channels; the shared tail begins at Id.
            Write(model.WorkTime);
            Write(model.RestTime);
            Write(model.Trials);
            Write(model.QualityOfLifeFactor);
            Write(model.Force);
            Write(model.Angle);
            Write(model.ReleaseThreshold);
            Write(model.Id);
            Write(model.GraphId);
            Write(model.PatientId);
            Write(model.TherapistId);
            Write(model.ConditionId);
            Write(model.PainTypeId);
            Write(model.Number);
            Write(model.Date);
            Write((int)model.Protocol);
            Write(model.Device);
            Write(model.Comments);
            Write(model.TotalTime);
            Write(model.HasTwoChannels);
            Write(model.Notes);
            Write(model.FOIS);
            Write(model.PatientWeight);
            Write(model.Patient);
            Write(model.Therapist);
            Write(model.Graph);
            Write(model.Condition);
            Write(model.PainType);
            WriteArray(model.Attachments, x => Write(x));
        }

        private void WriteEtsChannel(object o)
        {
            var model = (EtsChannel)o;

            // Stim comes first; the remaining eleven figures repeat the run that
            // WriteOpenDisplayChannel writes, in the same order.
            Write(model.Stim);
            Write(model.Minimum);
            Write(model.Peak);
            Write(model.Average);
            Write(model.Unit);
            Write(model.Median);
            Write(model.DeviationPercent);
            Write(model.LowerQuartile);
            Write(model.UpperQuartile);
            Write(model.StandardDeviation);
            Write(model.Power);
            Write(model.Mode);
        }

        private void WriteDeviceChannel(object o)
        {
            var model = (DeviceChannel)o;

            // Same first eleven figures as SimplexSession, then Unit.
            Write(model.WorkAverage);
            Write(model.WorkAverageDeviation);
            Write(model.Peak);
            Write(model.AverageOnset);
            Write(model.ValidOnsets);
            Write(model.RestAverage);
            Write(model.RestAverageDeviation);
            Write(model.Minimum);
            Write(model.AverageRelease);
            Write(model.ValidReleases);
            Write(model.AverageThreshold);
            Write(model.Unit);
        }

        private void WriteOpenDisplayChannel(object o)
        {
            var model = (OpenDisplayChannel)o;

            // Minimum opens this run of eleven figures; the Ets and Templates channel writers
            // repeat it, so changing its order means changing three writers.
            Write(model.Minimum);
            Write(model.Peak);
            Write(model.Average);
            Write(model.Unit);
            Write(model.Median);
            Write(model.DeviationPercent);
            Write(model.LowerQuartile);
            Write(model.UpperQuartile);
            Write(model.StandardDeviation);
            Write(model.Power);
            Write(model.Mode);
        }

        private void WriteTemplatesChannel(object o)
        {
            var model = (TemplatesChannel)o;

            // Three template figures lead, then the same eleven as WriteOpenDisplayChannel.
            Write(model.AverageDeviation);
            Write(model.HasNoTemplate);
            Write(model.Score);
            Write(model.Minimum);
            Write(model.Peak);
            Write(model.Average);
            Write(model.Unit);
            Write(model.Median);
            Write(model.DeviationPercent);
            Write(model.LowerQuartile);
            Write(model.UpperQuartile);
            Write(model.StandardDeviation);
            Write(model.Power);
            Write(model.Mode);
        }

        private void WriteRalveTroChannel(object o)
        {
            var model = (RalveTroChannel)o;

            // Same six figures and TimeAboveThreshold, in the same order, as
            // SessionStatistics.Channel, with Unit added at the end.
            Write(model.MaxThrs);
            Write(model.MinThrs);
            Write(model.AvgThrs);
            Write(model.MaxWork);
            Write(model.AvgWork);
            Write(model.AvgBaseline);
            Write(model.TimeAboveThreshold);
            Write(model.Unit);
        }

        private void WriteWorkRestChannel(object o)
        {
            var model = (WorkRestChannel)o;

            // The first ten match DeviceChannel's, without AverageThreshold; then Unit, then the
            // work and rest figures in alternating pairs.
            Write(model.WorkAverage);
            Write(model.WorkAverageDeviation);
            Write(model.Peak);
            Write(model.AverageOnset);
            Write(model.ValidOnsets);
            Write(model.RestAverage);
            Write(model.RestAverageDeviation);
            Write(model.Minimum);
            Write(model.AverageRelease);
            Write(model.ValidReleases);
            // Unit sits between the shared figures and the work and rest pairs.
            Write(model.Unit);
            Write(model.WorkMode);
            Write(model.RestMode);
            Write(model.WorkMedian);
            Write(model.RestMedian);
            Write(model.WorkStandardDeviation);
            Write(model.RestStandardDeviation);
            Write(model.WorkPeak);
            Write(model.RestPeak);
            Write(model.WorkMinimum);
            Write(model.RestMinimum);
            Write(model.WorkLowerQuartile);
            Write(model.RestLowerQuartile);
            Write(model.WorkUpperQuartile);
            Write(model.RestUpperQuartile);
        }

        /// <summary>
        /// Static and shared by all writers; its numbers are the ids written into the stream, so
        /// changing one changes the format and must be matched in typeWriters.
        /// </summary>
        private static Dictionary<Type, int> typeIds = new Dictionary<Type, int>
        {
            { typeof(Attachment), 0 },
            { typeof(Condition), 1 },
            { typeof(ElectrodePlacement), 2 },
            { typeof(GameStorage), 3 },
            { typeof(GraphSettings), 4 },
            { typeof(Graph), 5 },
            { typeof(GraphIndicator), 6 },
            { typeof(GraphMarker), 7 },
            { typeof(HomeReportEntry), 8 },
            { typeof(DeviceReportToSession), 9 },
            { typeof(DeviceReport), 10 },
            { typeof(Option), 11 },
            { typeof(PainType), 12 },
            { typeof(Patient), 13 },
            { typeof(Period), 14 },
            { typeof(ProgressReportToSession), 15 },
            { typeof(ProgressReport), 16 },
            { typeof(Referrer), 17 },
            { typeof(SavedDevice), 18 },
            { typeof(Session), 19 },
            { typeof(Template), 20 },
            { typeof(User), 21 },
            { typeof(EtsSession), 22 },
            { typeof(DeviceSession), 23 },
            { typeof(GameSession), 24 },
            { typeof(OpenDisplaySession), 25 },
            { typeof(SimplexSession), 26 },
            { typeof(TemplatesSession), 27 },
            { typeof(RalveTroSession), 28 },
            { typeof(WorkRestSession), 29 },
            { typeof(EtsChannel), 30 },
            { typeof(DeviceChannel), 31 },
            { typeof(OpenDisplayChannel), 32 },
            { typeof(TemplatesChannel), 33 },
            { typeof(RalveTroChannel), 34 },
            { typeof(WorkRestChannel), 35 }
        };
        /// <summary>
        /// Built per instance because each entry is a delegate bound to this writer's own Write
        /// methods.
        /// </summary>
        private Action<object>[] typeWriters;
    }
}
