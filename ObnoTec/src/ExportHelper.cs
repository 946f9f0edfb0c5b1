/*
 * Turns sessions, EMG sample arrays and patients into Csv grids and saves them, and reads patient
 * lists back from CSV. All session exports share one column table that is built on first use and
 * again when the weight setting changes.
 * A single-session file stacks a statistics block, an optional marker table and an EMG block whose
 * row and column layout WriteEmg works out from the sample times. Batch exports write each session
 * to its own CSV in a temp folder, then copy or zip the results, and always delete that folder in
 * a finally block. Imports match header text against names built from resource strings in several
 * cultures, or read columns by position when the header matches nothing but has the patient
 * export's column count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Resources;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.ViewModels;

namespace ObnoTec
{
    /// <summary>
    /// Stateless apart from the cached session column table, so every public method can be called
    /// on its own in any order.
    /// </summary>
    public static class ExportHelper
    {
        /// <summary>
        /// Outcome of a patient import: the accepted patients plus enough detail for the caller to
        /// report rows that were dropped and whether the header was matched by name or by position.
        /// </summary>
        public class PatientImportResult
        {
            /// <summary>
            /// Holds only rows that passed TryParsePatientRow, in file order; blank lines are
            /// neither here nor counted as invalid.
            /// </summary>
            public IEnumerable<Patient> Patients { get; set; }

            /// <summary>
            /// Counts non-blank data rows that were rejected, for example a row with no surname or
            /// a Sex value other than blank, F or M.
            /// </summary>
            public int InvalidRows { get; set; }

            /// <summary>
            /// True when the header matched no known names and columns were read by their fixed
            /// position instead.
            /// </summary>
            public bool UsedLegacyFallback { get; set; }
        }

        /// <summary>
        /// Marker table columns for a one-channel graph: four identifying columns followed by
        /// thirteen Channel1 statistics, 17 columns in all. ExportSession overwrites the first cell
        /// of each row with the marker's 1-based position.
        /// </summary>
        private static readonly CsvColumn[] markerColumns1 = new CsvColumn[]
        {
            new CsvColumn("Id", "Number"),
            new CsvColumn("Comments", "Name"),
            new CsvColumn("StartTime"),
            new CsvColumn("TimeSpan", "Duration"),

            new CsvColumn("Channel1.Minimum"),
            new CsvColumn("Channel1.Peak"),
            new CsvColumn("Channel1.Range"),
            new CsvColumn("Channel1.Average"),
            new CsvColumn("Channel1.Median"),
            new CsvColumn("Channel1.DeviationPercent", null, null, "%"),
            new CsvColumn("Channel1.LowerQuartile"),
            new CsvColumn("Channel1.UpperQuartile"),
            new CsvColumn("Channel1.InterQuartileRange"),
            new CsvColumn("Channel1.StandardDeviation"),
            new CsvColumn("Channel1.SDByAverage"),
            new CsvColumn("Channel1.IQRByAverage"),
            new CsvColumn("Channel1.Power"),
        };

        /// <summary>
        /// The one-channel set with the matching thirteen Channel2 statistics appended, 30 columns
        /// in all, in the same order as for Channel1. ExportSession uses it when the graph reports
        /// more channels.
        /// </summary>
        private static readonly CsvColumn[] markerColumns2 = markerColumns1.Concat(new CsvColumn[]
        {
            new CsvColumn("Channel2.Minimum"),
            new CsvColumn("Channel2.Peak"),
            new CsvColumn("Channel2.Range"),
            new CsvColumn("Channel2.Average"),
            new CsvColumn("Channel2.Median"),
            new CsvColumn("Channel2.DeviationPercent", "AverageDeviation", null, "%"),
            new CsvColumn("Channel2.LowerQuartile"),
            new CsvColumn("Channel2.UpperQuartile"),
            new CsvColumn("Channel2.InterQuartileRange"),
            new CsvColumn("Channel2.StandardDeviation"),
            new CsvColumn("Channel2.SDByAverage"),
            new CsvColumn("Channel2.IQRByAverage"),
            new CsvColumn("Channel2.Power"),
        }).ToArray();

        /// <summary>
        /// Backing field for SessionColumns; it stays null until the first session export builds
        /// the table.
        /// </summary>
        private static CsvColumn[] sessionColumns = null;
        /// <summary>The weight setting that sessionColumns' weight column was labelled with.</summary>
        private static WeightUnits sessionColumnsWeightUnits;
        /// <summary>
        /// Session statistics layout shared by ExportSession, ExportAllSessions and both batch
        /// exports, so a column added here appears in every session CSV.
        /// </summary>
        private static CsvColumn[] SessionColumns
        {
            get
            {
                // Once built, the array is reused until the weight setting changes, so the unit
                // label on the weight column always names the unit its values are given in.
                if (sessionColumns != null && sessionColumnsWeightUnits == GetWeightUnitsSafe())
                    return sessionColumns;
                sessionColumnsWeightUnits = GetWeightUnitsSafe();

                // Columns with a lambda compute their cell from the session itself; for example
                // Date gives an empty cell for an unset date, FOIS gives an empty cell for 0, and
                // PatientWeight gives null for 0, otherwise the stored value, converted with
                // LbsToKg when the setting is Kg.
                return sessionColumns = new CsvColumn[]
                {
                    new CsvColumn("Patient.PatientId", "PatientId", null, null, false, (s) => s.Patient?.PatientId ?? ""),
                    new CsvColumn("Patient.Surname", "PatientSurname", null, null, false, (s) => s.Patient?.Surname ?? ""),
                    new CsvColumn("Patient.FirstName", "PatientFirstName", null, null, false, (s) => s.Patient?.FirstName ?? ""),
                    new CsvColumn("Date", null, null, null, false, (s) => s.Date != default(DateTime) ? s.Date.ToString("d") : ""),
                    new CsvColumn("Time", null, null, null, false, (session) => session.Date.ToString("t")),
                    new CsvColumn("Number", "SessionNumber"),
                    new CsvColumn("Protocol", null, null, null, true),
                    new CsvColumn("Condition", null, null, null, true),
                    new CsvColumn("PainType", null, null, null, true),
                    new CsvColumn("Force"),
                    new CsvColumn("Angle"),
                    new CsvColumn("WorkTime"),
                    new CsvColumn("QualityOfLifeFactor"),
                    new CsvColumn("Channel1.Average"),
                    new CsvColumn("Channel1.AverageDeviation"),
                    new CsvColumn("Channel1.WorkAverage"),
                    new CsvColumn("Channel1.WorkAverageDeviation"),
                    new CsvColumn("Channel1.WorkAverageDeviationPercent", "", null, "%"),
                    new CsvColumn("Channel1.Peak"),
                    new CsvColumn("Channel1.AverageOnset"),
                    new CsvColumn("Channel1.ValidOnsets"),
                    new CsvColumn("Channel2.Average"),
                    new CsvColumn("Channel2.AverageDeviation"),
                    new CsvColumn("Channel2.WorkAverage"),
                    new CsvColumn("Channel2.WorkAverageDeviation"),
                    new CsvColumn("Channel2.WorkAverageDeviationPercent", "", null, "%"),
                    new CsvColumn("Channel2.Peak"),
                    new CsvColumn("Channel2.AverageOnset"),
                    new CsvColumn("Channel2.ValidOnsets"),

                    new CsvColumn("RestTime"),
                    new CsvColumn("Channel1.RestAverage"),
                    new CsvColumn("Channel1.RestAverageDeviation"),
                    new CsvColumn("Channel1.RestAverageDeviationPercent", "", null, "%"),
                    new CsvColumn("Channel1.Minimum"),
                    new CsvColumn("Channel1.AverageRelease"),
                    new CsvColumn("Channel1.ValidReleases"),
                    new CsvColumn("Channel2.RestAverage"),
                    new CsvColumn("Channel2.RestAverageDeviation"),
                    new CsvColumn("Channel2.RestAverageDeviationPercent", "", null, "%"),
                    new CsvColumn("Channel2.Minimum"),
                    new CsvColumn("Channel2.AverageRelease"),
                    new CsvColumn("Channel2.ValidReleases"),

                    new CsvColumn("Channel1.AverageThreshold"),
                    new CsvColumn("Channel1.MinThreshold"),
                    new CsvColumn("Channel1.MaxThreshold"),
                    new CsvColumn("Channel1.AvgBaseline"),
                    new CsvColumn("Channel1.TimeAboveThreshold"),

                    new CsvColumn("Channel2.AverageThreshold"),
                    new CsvColumn("Channel2.MinThreshold"),
                    new CsvColumn("Channel2.MaxThreshold"),
                    new CsvColumn("Channel2.AvgBaseline"),
                    new CsvColumn("Channel2.TimeAboveThreshold"),

                    new CsvColumn("AverageScore"),
                    new CsvColumn("EtsStimTime"),
                    new CsvColumn("AveragemA"),
                    new CsvColumn("Stim"),

                    new CsvColumn("EtsTime"),
                    new CsvColumn("EmgTime"),

                    new CsvColumn("StimTime"),

                    new CsvColumn("TotalTime", null, null, null, false, (s) => s.TotalTime.ToString("hh\\:mm\\:ss")),
                    new CsvColumn("FOIS", null, null, null, false, s => s.FOIS != 0 ? s.FOIS.ToString() : ""),
                    new CsvColumn("PatientWeight", null, null, Translate.String(GetWeightUnitsSafe() == WeightUnits.Kg ? "Kg" : "Lbs"), false,s => s.PatientWeight == 0 ? (object)null : GetWeightUnitsSafe() == WeightUnits.Kg ? MathHelper.LbsToKg(s.PatientWeight).ToString() : s.PatientWeight.ToString()),
                    new CsvColumn("ChannelMode", null, null, null, false, s => s.ChannelMode != null ? Translate.String("RalveTro_" + s.ChannelMode.ToString()) ?? "" : ""),
                    new CsvColumn("PulseWidth"),
                    new CsvColumn("Frequency"),
                    new CsvColumn("RampUp"),
                    new CsvColumn("RampDown"),
                    new CsvColumn("Delay"),
                    new CsvColumn("HoldTime"),
                    new CsvColumn("Thrs1"),
                    new CsvColumn("Thrs2"),
                    new CsvColumn("TrialsGoal"),
                    new CsvColumn("TrialsAchieved"),
                    new CsvColumn("AverageTriggerTime"),
                    new CsvColumn("TriggeredTrials"),
                    new CsvColumn("Stim1"),
                    new CsvColumn("Stim2"),
                    new CsvColumn("Stim3"),
                    new CsvColumn("Stim4"),
                };
            }
        }

        /// <summary>
        /// Reads the weight unit setting without depending on App.Options having been loaded.
        /// </summary>
        private static WeightUnits GetWeightUnitsSafe()
        {
            // With no options object, pounds are used, which also means no LbsToKg conversion is
            // applied to the weight column.
            if (App.Options == null)
                return WeightUnits.Lbs; // Default to pounds
            return App.Options.WeightUnits;
        }

        /// <summary>
        /// Makes text usable as a file or folder name by splitting on every character the platform
        /// forbids in file names and joining the pieces with underscores, so "A/B:C" becomes
        /// "A_B_C". Leading and trailing whitespace is trimmed first, and null gives an empty
        /// string.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            if (name == null)
                return "";
            return string.Join("_", name.Trim().Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Builds a suggested name from the patient's names, the translated title and the current
        /// local date and time, with spaces turned into underscores. Other invalid characters are
        /// left for the caller to handle.
        /// </summary>
        public static string GetDefaultSessionFileName(Session session)
        {
            // Taking the time once keeps the date part and the time part consistent with each
            // other.
            var now = DateTime.Now;
            return $"{session.Patient.FirstName}_{session.Patient.Surname}_{Translate.String("SessionStatistics")}_{now:yyyy-MM-dd}_{now:HH-mm-ss}.csv".Replace(" ", "_");
        }

        /// <summary>
        /// Writes one session as the statistics row block, then a marker table (only when both a
        /// graph view model and at least one marker exist), then the EMG samples. Returns the path
        /// it was given.
        /// </summary>
        public static string ExportSession(Session session, string savePath, GraphViewModel graph = null)
        {
            // The title row is inserted at index 0 after the Csv has been built, which pushes the
            // column header and values down by one row.
            var csv = new Csv(session, SessionColumns);
            csv.Cells.Insert(0, new List<string> { Translate.String("SessionStatistics").ToUpper() });

            if (session.Graph != null)
            {
                // ExportMarkers
                if (graph != null && session.Graph.Markers != null && session.Graph.Markers.Length != 0)
                {
                    // The column set must match the channel count the view model reports, because
                    // every column is evaluated against each marker.
                    var cols = graph.HasMoreChannels ? markerColumns2 : markerColumns1;

                    csv.Cells.Add(new List<string>());
                    csv.Cells.Add(new List<string> { Translate.String("Markers").ToUpper() });
                    // The marker table header row holds the column names; each following row holds
                    // one marker's values.
                    csv.Cells.Add(cols.Select(c => c.GetName()).ToList());
                    for (int i = 0; i < session.Graph.Markers.Length; i++)
                    {
                        // Each raw marker is wrapped together with the graph view model so that
                        // the columns can read values worked out against that graph.
                        var gm = new GraphMarkerViewModel(session.Graph.Markers[i], graph);
                        var texts = cols.Select(c => c.TryGetText(gm)).ToList();
                        // The first column is replaced with a 1-based running number, so the third
                        // marker in the array is numbered 3 whatever its own Id holds.
                        texts[0] = (i + 1).ToString();
                        csv.Cells.Add(texts);
                    }
                }

                csv.Cells.Add(new List<string>());
                csv.Cells.Add(new List<string> { Translate.String("Emg").ToUpper() });
                // The current row count is the index just below the EMG heading, so the optional
                // hour labels go directly under the heading, the Time/Channel header comes next,
                // and samples start two rows down.
                WriteEmg(csv, csv.Cells.Count, session.Graph.Channel1Emg, session.Graph.Channel2Emg);
            }

            csv.Save(savePath);

            return savePath;
        }

        /// <summary>
        /// Suggested name for the all-sessions file: the translated title followed by the current
        /// local date and time.
        /// </summary>
        public static string GetDefaultAllSessionsFileName()
        {
            var name = Translate.String("AllPatientsSessionStatistics");
            var now = DateTime.Now;
            return $"{name}_{now:yyyy-MM-dd}_{now:HH-mm-ss}.csv";
        }

        /// <summary>
        /// Writes every session as one row of the shared session columns into a single CSV, with no
        /// title row, markers or EMG.
        /// </summary>
        public static void ExportAllSessions(IEnumerable<Session> sessions, string savePath)
        {
            var csv = new Csv(sessions, SessionColumns);
            csv.Save(savePath);
        }

        /// <summary>
        /// Exports all sessions for a patient to either a ZIP file or a single CSV file.
        /// If multiple sessions exist, creates a ZIP file. If only one session exists, creates a CSV file.
        /// </summary>
        /// <param name="patient">The patient whose sessions are being exported</param>
        /// <param name="sessions">The patient's sessions to export</param>
        /// <param name="savePath">The path where the file (ZIP or CSV) should be saved</param>
        /// <returns>The path to the created file (ZIP or CSV)</returns>
        /// <exception cref="ArgumentException">Thrown when parameters are invalid</exception>
        /// <exception cref="Exception">Thrown when export operation fails</exception>
        public static string ExportAllPatientSessions(Patient patient, IEnumerable<Session> sessions, string savePath)
        {
            // Materialised once, so the sequence is enumerated a single time and can be checked
            // for emptiness before any files are created.
            var sessionList = sessions.ToList();

            if (!sessionList.Any())
                throw new ArgumentException("No sessions provided for export");

            if (string.IsNullOrEmpty(savePath))
                throw new ArgumentException("Save path cannot be null or empty");

            // Create a temporary directory for our export
            var tempDir = Path.Combine(Path.GetTempPath(), "ObnoTecExport_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The random eight-character suffix keeps concurrent exports from sharing a folder;
            // everything written below goes here first and the folder is deleted in the finally
            // block, even when an export throws.
            Directory.CreateDirectory(tempDir);

            try
            {
                // Counts sessions whose CSV was saved; the check after the loop refuses to produce
                // an empty archive.
                int exportedCount = 0;

                // Export each session to its own CSV file
                foreach (var session in sessionList)
                {
                    // Any failure stops the whole export: the error is rethrown with the session
                    // number added and the original exception kept as InnerException.
                    try
                    {
                        // Create a unique filename for each session
                        var sessionFileName = $"{session.Patient.FirstName}_{session.Patient.Surname}_Session{session.Number:D3}_{session.Date:yyyy-MM-dd}_{session.Date:HH-mm-ss}.csv".Replace(" ", "_");
                        // The name includes the session number padded to three digits plus the
                        // session date and time, for example session 7 gives "Session007".
                        // Sanitising removes characters that are invalid in file names, such as
                        // those a patient name might contain.
                        var sessionFilePath = Path.Combine(tempDir, SanitizeFileName(sessionFileName));

                        // Create CSV content for this session
                        var csv = new Csv(session, SessionColumns);
                        // Each file gets the same title row as a single-session export.
                        csv.Cells.Insert(0, new List<string> { Translate.String("SessionStatistics").ToUpper() });

                        // Only the statistics and EMG blocks are written here; the Markers heading
                        // row is emitted but no marker table follows it.
                        if (session.Graph != null)
                        {
                            csv.Cells.Add(new List<string>());
                            csv.Cells.Add(new List<string> { Translate.String("Markers").ToUpper() });

                            // The EMG heading is written only when channel 1 has samples, since
                            // WriteEmg writes nothing for an empty channel 1.
                            if (session.Graph.Channel1Emg != null && session.Graph.Channel1Emg.Length != 0)
                            {
                                csv.Cells.Add(new List<string>());
                                csv.Cells.Add(new List<string> { Translate.String("Emg").ToUpper() });
                                WriteEmg(csv, csv.Cells.Count, session.Graph.Channel1Emg, session.Graph.Channel2Emg);
                            }
                        }

                        // The session counts as exported only after its file has been saved.
                        csv.Save(sessionFilePath);
                        exportedCount++;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Failed to export session {session.Number}: {ex.Message}", ex);
                    }
                }

                // Ensure we have at least one file to export
                if (exportedCount == 0)
                    throw new Exception("No sessions were successfully exported");

                // Check if the target is a ZIP file
                bool createZip = savePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

                // The .zip test is case-insensitive, so "Export.ZIP" also produces an archive.
                if (createZip)
                {
                    // Create the ZIP file with all CSV files
                    if (File.Exists(savePath))
                        File.Delete(savePath);

                    // Any existing file at savePath has just been deleted, so the archive is
                    // created from scratch. Entries are flat, named by file name only, because
                    // tempDir has no subfolders.
                    using (var archive = ZipFile.Open(savePath, ZipArchiveMode.Create))
                    {
                        foreach (var file in Directory.GetFiles(tempDir))
                        {
                            archive.CreateEntryFromFile(file, Path.GetFileName(file));
                        }
                    }
                    return savePath;
                }
                else
                {
                    // If only one session was exported, copy its CSV file
                    var files = Directory.GetFiles(tempDir);
                    // A single session with a non-zip target is copied to the exact path
                    // requested, overwriting any existing file.
                    if (files.Length == 1)
                    {
                        // The copy is taken before the finally block deletes the temp folder.
                        File.Copy(files[0], savePath, true);
                        return savePath;
                    }
                    else
                    {
                        // If somehow not a zip file despite multiple sessions, create zip with .zip extension
                        var zipPath = Path.ChangeExtension(savePath, ".zip");
                        // Several sessions cannot go into one CSV, so the extension is changed and
                        // the archive is written next to the requested path. Callers must use the
                        // returned path, because it differs from savePath in this case. An archive
                        // left there by an earlier export is replaced, as for a .zip target.
                        if (File.Exists(zipPath))
                            File.Delete(zipPath);
                        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                        {
                            foreach (var file in files)
                            {
                                archive.CreateEntryFromFile(file, Path.GetFileName(file));
                            }
                        }
                        return zipPath;
                    }
                }
            }
            finally
            {
                // Clean up temporary directory
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
        }

        /// <summary>
        /// Exports all patients' sessions to a ZIP file containing folders for each patient with their CSV files.
        /// </summary>
        /// <param name="sessionsByPatient">Grouped sessions by patient</param>
        /// <param name="savePath">The path where the ZIP file should be saved</param>
        /// <exception cref="ArgumentException">Thrown when parameters are invalid</exception>
        /// <exception cref="Exception">Thrown when export operation fails</exception>
        public static void ExportAllPatientsSessionsToZip(IEnumerable<IGrouping<Patient, Session>> sessionsByPatient, string savePath)
        {
            // The group sequence is not checked up front, because empty input reaches the
            // exportedCount check below.
            if (string.IsNullOrEmpty(savePath))
                throw new ArgumentException("Save path cannot be null or empty");

            // Create a temporary directory for our export
            var tempDir = Path.Combine(Path.GetTempPath(), "ObnoTecExportAll_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The folder prefix differs from the one used by the per-patient export, and a fresh
            // GUID part keeps each call's temp folder separate.
            Directory.CreateDirectory(tempDir);

            try
            {
                int exportedCount = 0;

                // Process each patient group
                foreach (var patientGroup in sessionsByPatient)
                {
                    // The group key supplies the folder name, while each file name is still built
                    // from session.Patient, as in the single-patient export.
                    var patient = patientGroup.Key;
                    var patientSessions = patientGroup.ToList();

                    // Empty groups are skipped, so they produce no folder in the archive.
                    if (!patientSessions.Any())
                        continue;

                    // Create a folder for this patient
                    var patientFolderName = SanitizeFileName($"{patient.FirstName}_{patient.Surname}");
                    var patientFolderPath = Path.Combine(tempDir, patientFolderName);
                    // CreateDirectory does nothing if the folder already exists, so patients whose
                    // sanitised names are the same end up in one folder.
                    Directory.CreateDirectory(patientFolderPath);

                    // Export each session for this patient
                    foreach (var session in patientSessions)
                    {
                        // A failure in any session aborts the whole archive. The message names
                        // both the session number and the patient, and the original exception is
                        // kept as InnerException.
                        try
                        {
                            // Create a unique filename for each session
                            var sessionFileName = $"{session.Patient.FirstName}_{session.Patient.Surname}_Session{session.Number:D3}_{session.Date:yyyy-MM-dd}_{session.Date:HH-mm-ss}.csv".Replace(" ", "_");
                            var sessionFilePath = Path.Combine(patientFolderPath, SanitizeFileName(sessionFileName));

                            // Create CSV content for this session
                            var csv = new Csv(session, SessionColumns);
                            csv.Cells.Insert(0, new List<string> { Translate.String("SessionStatistics").ToUpper() });

                            if (session.Graph != null)
                            {
                                csv.Cells.Add(new List<string>());
                                csv.Cells.Add(new List<string> { Translate.String("Markers").ToUpper() });

                                if (session.Graph.Channel1Emg != null && session.Graph.Channel1Emg.Length != 0)
                                {
                                    csv.Cells.Add(new List<string>());
                                    csv.Cells.Add(new List<string> { Translate.String("Emg").ToUpper() });
                                    WriteEmg(csv, csv.Cells.Count, session.Graph.Channel1Emg, session.Graph.Channel2Emg);
                                }
                            }

                            csv.Save(sessionFilePath);
                            // This counts files, not patients, but the result is the same for the
                            // check below: zero only when no group held a session.
                            exportedCount++;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception($"Failed to export session {session.Number} for patient {patient.FullName}: {ex.Message}", ex);
                        }
                    }
                }

                // Ensure we have at least one patient with sessions to export
                if (exportedCount == 0)
                    throw new Exception("No sessions were successfully exported");

                // Create the ZIP file with folders for each patient
                if (File.Exists(savePath))
                    File.Delete(savePath);

                // The temp folder's root holds only patient folders, so the archive holds one
                // top-level folder per patient with that patient's CSV files inside.
                using (var archive = ZipFile.Open(savePath, ZipArchiveMode.Create))
                {
                    AddDirectoryToArchive(archive, tempDir, string.Empty);
                }
            }
            finally
            {
                // Clean up temporary directory
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
        }

        // Helper method to recursively add a directory to the archive
        private static void AddDirectoryToArchive(ZipArchive archive, string directory, string zipPath)
        {
            // Add files in this directory
            foreach (var file in Directory.GetFiles(directory))
            {
                // Zip entry names use forward slashes, so the Windows separators from Path.Combine
                // are replaced. For example, file x.csv under "John_Smith" becomes the entry
                // "John_Smith/x.csv".
                var entryName = string.IsNullOrEmpty(zipPath) ? Path.GetFileName(file) : Path.Combine(zipPath, Path.GetFileName(file)).Replace('\\', '/');
                // Files are added before recursing, so each folder's own files come before those
                // of its subfolders in the archive.
                archive.CreateEntryFromFile(file, entryName);
            }

            // Add subdirectories
            foreach (var subDirectory in Directory.GetDirectories(directory))
            {
                var subDirName = Path.GetFileName(subDirectory);
                // The prefix is built with Path.Combine and passed down; it is converted to
                // forward slashes only when the entry name is built above.
                var subZipPath = string.IsNullOrEmpty(zipPath) ? subDirName : Path.Combine(zipPath, subDirName);
                AddDirectoryToArchive(archive, subDirectory, subZipPath);
            }
        }

        /// <summary>
        /// Convenience wrapper that allows the positional fallback and discards the invalid-row
        /// count and fallback flag.
        /// </summary>
        public static IEnumerable<Patient> ImportAllPatients(string path)
        {
            return ImportAllPatientsDetailed(path).Patients;
        }

        /// <summary>
        /// Validates the file shape, decides between header-name mapping and positional mapping,
        /// then parses every non-blank data row. Throws ArgumentException for a wrong extension, an
        /// empty file, a blank header, an unrecognised header when the fallback is off or not
        /// applicable, or a file whose non-blank rows are all invalid.
        /// </summary>
        public static PatientImportResult ImportAllPatientsDetailed(string path, bool allowLegacyFallback = true)
        {
            // Only the extension is checked here; the content is checked after the file is loaded.
            if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid CSV file. File must have .csv extension.");

            var patients = new List<Patient>();
            var csv = Csv.FromFile(path);

            if (csv.Cells.Count == 0)
                throw new ArgumentException("Invalid CSV file. File is empty.");

            var header = csv.Cells[0];
            // A header with cells that are all blank counts as missing, so a file starting with an
            // empty line is rejected.
            if (header.Count == 0 || header.All(string.IsNullOrWhiteSpace))
                throw new ArgumentException("Invalid CSV file. Header row is missing.");

            var headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Replaces the map above with the one built from the header; it may also throw if two
            // header cells resolve to the same field.
            var headerRecognized = TryGetPatientHeaderMap(header, out headerMap);
            var legacyImport = false;

            if (!headerRecognized)
            {
                // The fallback needs at least one data row and exactly as many header cells as
                // there are patient fields (13); anything else is rejected.
                if (!allowLegacyFallback || !CanUseLegacyPatientImport(csv.Cells, header))
                    throw new ArgumentException("Invalid CSV file. Header does not match expected patient structure.");

                legacyImport = true;
            }

            var invalidRows = 0;
            // The first row is treated as a header and skipped in both modes, so a positional file
            // must also start with a header row.
            foreach (var line in csv.Cells.Skip(1))
            {
                // Rows that are null or entirely blank are ignored and not counted as invalid.
                if (line == null || line.All(string.IsNullOrWhiteSpace))
                    continue;

                if (TryParsePatientRow(line, headerMap, legacyImport, out var patient))
                    patients.Add(patient);
                else
                    invalidRows++;
            }

            // A file with a recognised header and no data rows returns an empty list instead of
            // throwing, because the exception needs at least one rejected row.
            if (!patients.Any() && invalidRows > 0)
                throw new ArgumentException("Invalid CSV file. No valid patient rows found.");

            return new PatientImportResult
            {
                Patients = patients,
                InvalidRows = invalidRows,
                UsedLegacyFallback = legacyImport
            };
        }

        /// <summary>
        /// Builds a Patient from one row, reading either fixed positions or header-mapped columns.
        /// Returns false, leaving patient null, when an ID or a name is blank or when the Sex text
        /// is unrecognised.
        /// </summary>
        private static bool TryParsePatientRow(List<string> line, Dictionary<string, int> headerMap, bool legacyImport, out Patient patient)
        {
            patient = null;

            // In positional mode the indices 0 to 12 follow the order of patientColumns, so a list
            // exported by ExportAllPatients can be read back this way.
            var patientId = legacyImport ? line.TryGetString(0) : TryGetMappedValue(line, headerMap, "PatientId");
            var firstName = legacyImport ? line.TryGetString(1) : TryGetMappedValue(line, headerMap, "FirstName");
            var surname = legacyImport ? line.TryGetString(2) : TryGetMappedValue(line, headerMap, "Surname");

            if (string.IsNullOrWhiteSpace(patientId) ||
                string.IsNullOrWhiteSpace(firstName) ||
                string.IsNullOrWhiteSpace(surname))
            {
                return false;
            }

            var sexText = legacyImport ? line.TryGetString(3) : TryGetMappedValue(line, headerMap, "Sex");
            Sex sex;
            // A blank or missing Sex defaults to Male, so files without a Sex column still import.
            if (string.IsNullOrWhiteSpace(sexText))
            {
                sex = Sex.Male;
            }
            else if (sexText.Equals("F", StringComparison.OrdinalIgnoreCase))
            {
                sex = Sex.Female;
            }
            else if (sexText.Equals("M", StringComparison.OrdinalIgnoreCase))
            {
                sex = Sex.Male;
            }
            else
            {
                return false;
            }

            // Optional fields whose column is absent from the header get an empty string from
            // TryGetMappedValue.
            patient = new Patient()
            {
                PatientId = patientId,
                FirstName = firstName,
                Surname = surname,
                Sex = sex,
                DateOfBirth = legacyImport ? line.TryGetString(4) : TryGetMappedValue(line, headerMap, "DateOfBirth"),
                HospitalNumber = legacyImport ? line.TryGetString(5) : TryGetMappedValue(line, headerMap, "HospitalNumber"),
                NhsNumber = legacyImport ? line.TryGetString(6) : TryGetMappedValue(line, headerMap, "NhsNumber"),
                Address = legacyImport ? line.TryGetString(7) : TryGetMappedValue(line, headerMap, "Address"),
                PostCode = legacyImport ? line.TryGetString(8) : TryGetMappedValue(line, headerMap, "PostCode"),
                Country = legacyImport ? line.TryGetString(9) : TryGetMappedValue(line, headerMap, "Country"),
                HomePhone = legacyImport ? line.TryGetString(10) : TryGetMappedValue(line, headerMap, "HomePhone"),
                WorkPhone = legacyImport ? line.TryGetString(11) : TryGetMappedValue(line, headerMap, "WorkPhone"),
                Notes = legacyImport ? line.TryGetString(12) : TryGetMappedValue(line, headerMap, "Notes")
            };

            return true;
        }

        /// <summary>
        /// Allows positional import only when there is a data row beyond the header and the header
        /// is exactly as wide as the patient field list. Reordering patientImportColumnKeys or
        /// patientColumns changes this count or the position meanings.
        /// </summary>
        private static bool CanUseLegacyPatientImport(List<List<string>> rows, List<string> header)
        {
            return header != null && rows != null && rows.Count > 1 && header.Count == patientImportColumnKeys.Length;
        }

        /// <summary>
        /// Looks up the column index for a canonical key and reads that cell. A key the header did
        /// not map, or a null map, gives an empty string.
        /// </summary>
        private static string TryGetMappedValue(List<string> line, Dictionary<string, int> headerMap, string key)
        {
            if (headerMap != null && headerMap.TryGetValue(key, out int index))
                return line.TryGetString(index);

            return "";
        }

        /// <summary>
        /// Maps each canonical key to its header index using normalised header text. Unknown
        /// headers are ignored, while a second header that resolves to an already mapped key
        /// throws. For example, "Patient ID" and "PatientId" both normalise to PATIENTID. The
        /// result is true only when PatientId, FirstName and Surname were all found.
        /// </summary>
        private static bool TryGetPatientHeaderMap(List<string> header, out Dictionary<string, int> headerMap)
        {
            headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The alias table is rebuilt from the resources on every call, so resource changes are
            // picked up without further caching.
            var aliases = GetPatientHeaderAliases();

            for (int i = 0; i < header.Count; i++)
            {
                var normalized = NormalizeHeader(header[i]);
                if (string.IsNullOrWhiteSpace(normalized) || !aliases.TryGetValue(normalized, out var canonicalKey))
                    continue;

                if (headerMap.ContainsKey(canonicalKey))
                    throw new ArgumentException("Invalid CSV file. Duplicate patient column: " + canonicalKey);

                headerMap.Add(canonicalKey, i);
            }

            foreach (var requiredColumn in requiredPatientImportColumns)
            {
                if (!headerMap.ContainsKey(requiredColumn))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a lookup from normalised header text to canonical key: each key's own name first,
        /// then its translated resource string in each listed culture. Text that would point to two
        /// different keys is dropped entirely.
        /// </summary>
        private static Dictionary<string, string> GetPatientHeaderAliases()
        {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ambiguousAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reads header names from the assembly's resource strings, so the table follows the
            // localised texts the exports write.
            var resourceManager = new ResourceManager("ObnoTec.Resources.Resources", typeof(ExportHelper).Assembly);

            foreach (var key in patientImportColumnKeys)
            {
                AddHeaderAlias(aliases, ambiguousAliases, key, key);
                AddHeaderAlias(aliases, ambiguousAliases, "!" + key + "!", key);
            }

            foreach (var cultureName in patientImportCultureCodes)
            {
                var culture = new CultureInfo(cultureName);
                foreach (var key in patientImportColumnKeys)
                {
                    // ResourceManager.GetString falls back through parent cultures and may return
                    // null when no string is found; a null normalises to empty and is skipped.
                    var localized = resourceManager.GetString(key, culture);
                    AddHeaderAlias(aliases, ambiguousAliases, localized, key);
                }
            }

            return aliases;
        }

        /// <summary>
        /// Adds one alias unless its normalised form is blank or already known to be ambiguous. If
        /// the same text was seen for a different key, it is removed and blacklisted. For example,
        /// one text for both FirstName and Surname would map to neither, and that header would then
        /// count as unknown.
        /// </summary>
        private static void AddHeaderAlias(Dictionary<string, string> aliases, HashSet<string> ambiguousAliases, string alias, string key)
        {
            var normalizedAlias = NormalizeHeader(alias);
            if (string.IsNullOrWhiteSpace(normalizedAlias) || ambiguousAliases.Contains(normalizedAlias))
                return;

            if (!aliases.TryGetValue(normalizedAlias, out var existingKey))
            {
                aliases[normalizedAlias] = key;
                return;
            }

            // Re-adding text for the same key is a no-op; this is common when several cultures
            // share a translation.
            if (!string.Equals(existingKey, key, StringComparison.OrdinalIgnoreCase))
            {
                // Removing the alias and recording it as ambiguous keeps later cultures from
                // adding it back.
                aliases.Remove(normalizedAlias);
                ambiguousAliases.Add(normalizedAlias);
            }
        }

        /// <summary>
        /// Reduces header text to its upper-cased letters and digits so that spacing, punctuation
        /// and case do not matter. For example, "Date of Birth" and "date-of-birth" both become
        /// "DATEOFBIRTH". Letters from non-Latin scripts are kept.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            // Strips a byte-order mark that can remain on the first header cell of a UTF-8 file.
            value = value.Trim().Trim('\uFEFF');
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                // ToUpperInvariant keeps the result independent of the current culture, so aliases
                // built in one culture still match headers read in another.
                if (char.IsLetterOrDigit(ch))
                    builder.Append(char.ToUpperInvariant(ch));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Suggested name for the patient list: the translated title followed by the current local
        /// date and time.
        /// </summary>
        public static string GetDefaultPatientsFileName()
        {
            var name = Translate.String("PatientList");
            var now = DateTime.Now;
            return $"{name}_{now:yyyy-MM-dd}_{now:HH-mm-ss}.csv";
        }

        /// <summary>
        /// Writes one row per patient in patientColumns order; the import's positional fallback
        /// relies on that order.
        /// </summary>
        public static void ExportAllPatients(IEnumerable<Patient> patients, string savePath)
        {
            var csv = new Csv(patients, patientColumns, false);
            csv.Save(savePath);
        }

        /// <summary>
        /// Unlike the session file name, spaces in the patient's names are kept here.
        /// </summary>
        public static string GetDefaultEmgFileName(Session session)
        {
            var now = DateTime.Now;
            return $"{session.Patient.FirstName}_{session.Patient.Surname}_{now:yyyy-MM-dd}_{now:HH-mm-ss}.csv";
        }

        /// <summary>
        /// Writes four label/value rows (title with sample rate, patient, date, start time), then
        /// the EMG block. The rate shown is 25 for devices whose name starts with "MyoPlus1Pro" and
        /// 16 for all others; it is only printed, not used in the layout.
        /// </summary>
        public static void ExportEmg(Session session, string savePath, Sample[] channel1, Sample[] channel2)
        {
            var frequency = session.Device.StartsWith("MyoPlus1Pro") ? 25 : 16;
            var csv = new Csv(new string[][]
            {
                new string[] { Translate.String("RealTimeEmg"), $"{frequency} {Translate.String("SamplesPerSecond")}" },
                new string[] { Translate.String("Patient"), session.Patient.FullName },
                new string[] { Translate.String("Date"), session.Date.ToShortDateString() },
                new string[] { Translate.String("StartTime"), session.Date.ToShortTimeString() },
            });
            // With four info rows, baseRow is 5: row 4 stays blank as a spacer, row 5 takes any
            // hour labels, row 6 the Time/Channel header, and samples start at row 7.
            WriteEmg(csv, csv.Cells.Count + 1, channel1, channel2);
            csv.Save(savePath);
        }

        /// <summary>
        /// Writes channel 1 samples down a column, with channel 2 beside it when present, starting
        /// in a new block of columns for each hour of recording. baseRow is reserved for hour
        /// labels and baseRow + 1 for the header. Writes nothing when channel 1 is null or empty.
        /// </summary>
        private static void WriteEmg(Csv csv, int baseRow, Sample[] channel1, Sample[] channel2)
        {
            if (channel1 == null || channel1.Length == 0)
                return;

            var _col = 0;
            // The hour whose end ends the current block: samples with Time at or beyond hour *
            // 3600 seconds start a new block.
            int _hour = 1; // 1 based
            // Starting well below zero makes the first sample always get a time label, even when
            // its time is 0.
            var lastSecond = -9d;
            var has2 = channel2 != null;   
            // Data rows start two rows below baseRow, leaving room for the hour label and the
            // column header.
            var _row = baseRow + 2;
            WriteHeader(csv, baseRow + 1, _col, has2);

            for (int i = 0; i < channel1.Length; i++)
            {
                var s = channel1[i];
                var time = s.Time;
                // Crossing an hour boundary labels the finished block, resets to the first data
                // row and moves right. The step is 4 columns with two channels, 3 with one, so
                // there is one blank spacer column: with two channels the second block starts at
                // column 4. Only one hour is advanced per sample.
                if (time >= _hour * 3600)
                {
                    // divide hours into blocks
                    csv.Set(baseRow, _col, $"{Translate.String("Time")}: {_hour}h");
                    _row = baseRow + 2;
                    _col += has2 ? 4 : 3;
                    _hour++;
                    csv.Set(baseRow, _col, $"{Translate.String("Time")}: {_hour}h");
                    WriteHeader(csv, baseRow + 1, _col, has2);
                }
                // The time label is written only on the first sample of each new whole second.
                // lastSecond is truncated, so at 16 samples per second the samples at 0 s and 1.0
                // s are labelled and the fifteen in between are left blank.
                if (time - lastSecond >= 1d)
                {
                    // Formats the elapsed time as hours, minutes and seconds, so 3725.4 s is
                    // written as "1h: 2m: 5sec".
                    csv.Set(_row, _col, $"{(int)(time / 3600)}h: {(int)(time / 60) % 60}m: {(int)time % 60}sec");
                    lastSecond = (int)time;
                }
                csv.Set(_row, _col + 1, s.Value.ToString());
                // Channel 2 is paired with channel 1 by index; if it is shorter, its cells are
                // left empty in the remaining rows.
                if (has2 && channel2.Length > i)
                {
                    csv.Set(_row, _col + 2, channel2[i].Value.ToString());
                }

                _row++;
            }
        }

        /// <summary>
        /// Writes the translated column titles for one hour block at the given row and column,
        /// adding the Channel2 title only when a second channel exists.
        /// </summary>
        private static void WriteHeader(Csv csv, int row, int col, bool has2)
        {
            csv.Set(row, col, Translate.String("Time"));
            csv.Set(row, col + 1, Translate.String("Channel1"));
            if (has2)
                csv.Set(row, col + 2, Translate.String("Channel2"));
        }

        /// <summary>
        /// Export layout of the patient list: thirteen columns whose order is also the positional
        /// layout the import falls back to. Sex is written as the single letter F or M, the only
        /// values the import accepts.
        /// </summary>
        private static readonly CsvColumn[] patientColumns = new CsvColumn[]
        {
            new CsvColumn("PatientId"),
            new CsvColumn("FirstName"),
            new CsvColumn("Surname"),
            new CsvColumn("Sex", null, null, null, false, (o) => o.Sex == Sex.Female ? "F" : "M"),
            new CsvColumn("DateOfBirth"),
            new CsvColumn("HospitalNumber"),
            new CsvColumn("NhsNumber"),
            new CsvColumn("Address"),
            new CsvColumn("PostCode"),
            new CsvColumn("Country"),
            new CsvColumn("HomePhone"),
            new CsvColumn("WorkPhone"),
            new CsvColumn("Notes"),
        };

        /// <summary>
        /// Canonical field keys, used as the header map keys and as resource string names for the
        /// localised header aliases. Their count must equal the column count of the patient export
        /// for the positional fallback to apply.
        /// </summary>
        private static readonly string[] patientImportColumnKeys = new string[]
        {
            "PatientId",
            "FirstName",
            "Surname",
            "Sex",
            "DateOfBirth",
            "HospitalNumber",
            "NhsNumber",
            "Address",
            "PostCode",
            "Country",
            "HomePhone",
            "WorkPhone",
            "Notes",
        };

        /// <summary>
        /// A header is recognised only if it maps all three of these; the same three fields must
        /// also be non-blank in every valid row.
        /// </summary>
        private static readonly string[] requiredPatientImportColumns = new string[]
        {
            "PatientId",
            "FirstName",
            "Surname",
        };

        /// <summary>
        /// Cultures whose resource strings are accepted as header names on import. A header written
        /// in a language not listed here is recognised only through the positional fallback.
        /// </summary>
        private static readonly string[] patientImportCultureCodes = new string[]
        {
            "zh",
            "cs",
            "da",
            "de",
            "en",
            "es",
            "fr",
            "hr",
            "it",
            "nl",
            "no",
            "pl",
            "pt",
            "fi",
            "sv",
            "sl",
        };
    }
}
