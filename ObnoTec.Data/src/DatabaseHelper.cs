using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObnoTec
{
	public static class DatabaseHelper
	{
        public static readonly string DatabaseFileName = "Database.db";

        // Password management - now using secure configuration
        public static string DatabasePassword => SecureConfigurationManager.DatabasePassword;
        public static string DefaultAdminPassword => SecureConfigurationManager.DefaultAdminPassword;

        // Legacy passwords for migration purposes - using secure configuration
        public static string[] GetLegacyPasswordCandidates()
        {
            return new[]
            {
                SecureConfigurationManager.LEGACY_DATABASE_PASSWORD
            };
        }
        
        public static readonly string DefaultAdminName = "Admin";
        /// <summary>
        /// Attempts to open a database with multiple passwords (fallback strategy)
        /// </summary>
        /// <param name="databaseFile">Path to the database file</param>
        /// <param name="logger">Optional logging function</param>
        /// <returns>Opened database connection</returns>
        /// <exception cref="DatabaseKeyMismatchException">Thrown when all password attempts fail</exception>
        public static Database TryOpenDatabaseWithFallback(string databaseFile, Action<string> logger = null)
        {
            // Local helper method for logging
            void Log(string msg)
            {
                if (logger != null)
                {
                    logger(msg);
                }
            }

            // Array of password attempts in order of preference using secure configuration
            var passwordAttempts = new[]
            {
                (DatabasePassword, 1),  // Current secure password
                (SecureConfigurationManager.LEGACY_DATABASE_PASSWORD, 2)  // Legacy fallback for migration
            };

            int attemptCount = 0;
            bool hasNonPasswordError = false;
            Exception lastNonPasswordException = null;

            foreach (var (password, index) in passwordAttempts)
            {
                attemptCount++;
                Database database = null;
                try
                {
                    Log($"Attempting to open database (variant {index}/{passwordAttempts.Length})");
                    
                    // Try to open database with this password
                    database = new Database(databaseFile, password);
                    
                    Log($"Database opened successfully (variant {index})");
                    return database;
                }
                catch (Exception e)
                {
                    // Clean up database handle if it was partially opened
                    database?.Dispose();
                    Log($"Database open attempt {attemptCount} failed: {e.Message}");
                    
                    // Track the exception (a non-password error is kept over later password errors)
                    if (!hasNonPasswordError || !IsPasswordRelatedError(e))
                    {
                        lastNonPasswordException = e;
                    }
                    
                    // Check if this is a password-related error
                    // Password errors: "File is encrypted", "File is not a database" (when wrong password)
                    // Non-password errors: Version mismatch, Disk I/O, pragma failures, etc.
                    bool isPasswordError = IsPasswordRelatedError(e);
                    
                    if (!isPasswordError)
                    {
                        hasNonPasswordError = true;
                    }
                    // Remaining passwords are tried in either case
                    continue;
                }
            }

            // All password attempts failed
            throw new DatabaseKeyMismatchException(attemptCount, !hasNonPasswordError, lastNonPasswordException);
        }

        /// <summary>
        /// Checks if an exception is password-related
        /// </summary>
        private static bool IsPasswordRelatedError(Exception ex)
        {
            if (ex == null) return false;

            var message = ex.Message.ToLowerInvariant();
            
            // Common password-related error messages
            return message.Contains("file is encrypted") ||  // SQLCipher: wrong password format but file exists
                   message.Contains("file is not a database") ||  // Could be wrong password OR not a database
                   message.Contains("is not a database") ||
                   message.Contains("not a database") ||
                   message.Contains("database disk image is malformed") ||  // Wrong password
                   message.Contains("requires a password") ||
                   message.Contains("encryption type could not be determined");
        }

        public static void CheckDatabaseVersion(Database db)
        {
            if (db.GetDatabaseVersion() != Database.Version)
            {
                db.UpdateDatabase();
                if (db.GetDatabaseVersion() != Database.Version)
                {
                    throw new Exception("Invalid database version after update: " + db.GetDatabaseVersion() + " shoud be: " + Database.Version);
                }
            }
        }

		public static void MergeDatabase(Database dst, Database src)
		{
            using(var tr = dst.BeginTransaction())
            {
                var userIds = SyncTables<User>(dst, src, UsersEqual, u => u.Id);
                var conditionIds = SyncTables<Condition>(dst, src, (a, b) => a.Name == b.Name, c => c.Id);
                var painTypeIds = SyncTables<PainType>(dst, src, (a, b) => a.Name == b.Name, p => p.Id);
                var referrerIds = SyncTables<Referrer>(dst, src, ReferrersEqual, r => r.Id);
                var dstPatients = dst.QueryAll<Patient>();
                var patientIds = SyncTables<Patient>(dst, src, PatientsEqual, p => p.Id, p =>
                {
                    p.IsDefault = false; // default user is in both database, but was inserted at database creation
                    if (dstPatients.Any(x => x.PatientId == p.PatientId))
                    {
                        // Same patient ID but patient is not equal => insert new patient with different patient ID
                        string baseId = p.PatientId;
                        int suffix = 1;
                        while (dstPatients.Any(x => x.PatientId == baseId + "_" + suffix))
                        {
                            suffix++;
                        }
                        p.PatientId = baseId + "_" + suffix;
                    }
                });

                // period and template have no unique ID => compare by name, possibly rename
                var periods = dst.QueryAll<Period>().ToDictionary(x => x.Name);
                foreach (var p in src.QueryAll<Period>())
                {
                    bool insert = true;
                    p.AuthorId = userIds.GetOrDefault(p.AuthorId);
                    while (periods.ContainsKey(p.Name))
                    {
                        if (SamplesEqual(p.Samples, periods[p.Name].Samples))
                        {
                            insert = false;
                            break;
                        }

                        p.Name += "1";
                    }

                    if (insert)
                    {
                        dst.Insert(p);
                    }
                }

                var templates = dst.QueryAll<Template>().ToDictionary(x => x.Name);
                foreach (var tplate in src.QueryAll<Template>())
                {
                    bool insert = true;
                    tplate.AuthorId = userIds.GetOrDefault(tplate.AuthorId);
                    while (templates.ContainsKey(tplate.Name))
                    {
                        if (SamplesEqual(tplate.Channel1, templates[tplate.Name].Channel1)
                            && SamplesEqual(tplate.Channel2, templates[tplate.Name].Channel2))
                        {
                            insert = false;
                            break;
                        }

                        tplate.Name += "1";
                    }

                    if (insert)
                    {
                        dst.Insert(tplate);
                    }
                }

                var dstHomeReportEntries = dst.QueryAll<HomeReportEntry>();
                foreach (var src2 in src.QueryAll<HomeReportEntry>())
                {
                    src2.PatientId = patientIds[src2.PatientId];
                    if (!dstHomeReportEntries.Any(x => x.PatientId == src2.PatientId && x.Date == src2.Date))
                    {
                        dst.Insert(src2);
                    }
                }

                // session tables: compare by patient, date, comments, protocol and therapist
                // all sessions in the source database has to be present in the destination database
                // for each session, new id have to be fetched
                var deviceSessionIds = SyncSessionTables<DeviceSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
                var etsSessionIds = SyncSessionTables<EtsSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
                var openDisplaySessionIds = SyncSessionTables<OpenDisplaySession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
                var templatesSessionIds = SyncSessionTables<TemplatesSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
                var workRestSessionIds = SyncSessionTables<WorkRestSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);

                var sessionIds = new Dictionary<long, long>[]
                {
                    openDisplaySessionIds,
                    etsSessionIds,
                    templatesSessionIds,
                    workRestSessionIds,
                    deviceSessionIds
                };

                // game sessions: compare by patient, date and therapist
                // all game sessions in the source database must also be present in the destination database
                SyncGameSessionTables<GameSession>(dst, src, patientIds, userIds);

                // compare by attachment name and session
                var dstAttachments = dst.QueryAll<Attachment>();
                foreach (var a in src.QueryAll<Attachment>())
                {
                    a.SessionId = sessionIds[a.SessionType][a.SessionId];
                    if (GetIdentical(dstAttachments, a, (x, y) => x.SessionId == y.SessionId && x.Name == y.Name) == null)
                    {
                        dst.Insert(a);
                    }
                }

                var srcDeviceReports = GetDeviceReports(src, id => deviceSessionIds[id]);
                var dstDeviceReports = GetDeviceReports(dst, id => id);
                foreach (var r in srcDeviceReports)
                {
                    long id = r.Item1.Id;
                    r.Item1.PatientId = r.Item1.PatientId == 0 ? 0 : patientIds[r.Item1.PatientId];

                    if (GetIdentical(dstDeviceReports, r, (a, b) => DeviceReportEqual(a.Item1, b.Item1) && ArraysEqual(a.Item2, b.Item2)) == null)
                    {
                        dst.Insert(r.Item1);
                        foreach (long sid in r.Item2)
                        {
                            dst.Insert(new DeviceReportToSession()
                            {
                                ReportId = r.Item1.Id,
                                SessionId = sid
                            });
                        }
                    }
                }

                var srcProgressReports = GetProgressReports(src, id => workRestSessionIds[id]);
                var dstProgressReports = GetProgressReports(dst, id => id);
                foreach (var r in srcProgressReports)
                {
                    long id = r.Item1.Id;
                    r.Item1.PatientId = r.Item1.PatientId == 0 ? 0 : patientIds[r.Item1.PatientId];
                    r.Item1.TherapistId = r.Item1.TherapistId == 0 ? 0 : userIds[r.Item1.TherapistId];
                    r.Item1.ConditionId = r.Item1.ConditionId == 0 ? 0 : conditionIds[r.Item1.ConditionId];
                    r.Item1.ReferrerId = r.Item1.ReferrerId == 0 ? 0 : referrerIds[r.Item1.ReferrerId];

                    if (GetIdentical(dstProgressReports, r, (a, b) => ProgressReportEqual(a.Item1, b.Item1) && ArraysEqual(a.Item2, b.Item2)) == null)
                    {
                        dst.Insert(r.Item1);
                        foreach (long sid in r.Item2)
                        {
                            dst.Insert(new ProgressReportToSession()
                            {
                                ProgressReportId = r.Item1.Id,
                                SessionId = sid
                            });
                        }
                    }
                }

                // session numbers are dependent on all sessions matching, so recalculate them at the end
                foreach (long pid in patientIds.Values)
                {
                    // sessions
                    var sessions = ((IEnumerable<Session>)GetSessionsByPatientId<OpenDisplaySession>(dst, pid))
                        .Concat(GetSessionsByPatientId<EtsSession>(dst, pid))
                        .Concat(GetSessionsByPatientId<TemplatesSession>(dst, pid))
                        .Concat(GetSessionsByPatientId<WorkRestSession>(dst, pid))
                        .Concat(GetSessionsByPatientId<DeviceSession>(dst, pid))
                        .OrderBy(s => s.Date).ToList();
                    for (int i = 1; i < sessions.Count; i++)
                    {
                        while (sessions[i].Number <= sessions[i - 1].Number)
                        {
                            sessions[i].Number++;
                        }

                        dst.Update(sessions[i]);
                    }

                    // device reports
                    var deviceReports = dst.Query<DeviceReport>("SELECT * FROM devicereports WHERE patientid=?", pid).OrderBy(r => r.Date).ToList();
                    for (int i = 1; i < deviceReports.Count; i++)
                    {
                        while (deviceReports[i].Number <= deviceReports[i - 1].Number)
                        {
                            deviceReports[i].Number++;
                        }

                        dst.Update(deviceReports[i]);
                    }

                    // progress reports
                    var progressReports = dst.Query<ProgressReport>("SELECT * FROM progressreports WHERE patientid=?", pid).OrderBy(r => r.Date).ToList();
                    for (int i = 1; i < progressReports.Count; i++)
                    {
                        while (progressReports[i].Number <= progressReports[i - 1].Number)
                        {
                            progressReports[i].Number++;
                        }

                        dst.Update(progressReports[i]);
                    }
                }

                // game sessions
                foreach (var pid in patientIds.Values)
                {
                    var sessions = GetSessionsByPatientId<GameSession>(dst, pid)
                        .OrderBy(s => s.Date).ToList();
                    for (int i = 1; i < sessions.Count; i++)
                    {
                        while (sessions[i].Number <= sessions[i - 1].Number)
                        {
                            sessions[i].Number++;
                        }

                        dst.Update(sessions[i]);
                    }
                }
                tr.Commit();
            }
        }

        private static IEnumerable<T> GetSessionsByPatientId<T>(Database db, long id) where T : new()
        {
            return db.Query<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid=?", id);
        }

        /// <summary>
        /// After this method execution, all items from the source database is created in the destination database
        /// (if they were not present previously).
        /// </summary>
        /// <typeparam name="T">Type of the table</typeparam>
        /// <param name="dst">Destination database</param>
        /// <param name="src">Source database</param>
        /// <param name="equals">
        /// Method that determines if elements are equal, extracted out because items may not be in the database,
        /// they can be also temporary variables existing purely for comparison purpose
        /// and there might be a need to compare different types, like the database entity
        /// and temporary variables (usually a tuple).
        /// </param>
        /// <param name="getId">Method to retrieve id, extracted out for the same reason as equals</param>
        /// <param name="beforeInsert">Action to do before insert, can be used to set IsDefault to false for patient, ...</param>
        /// <returns>Mapping between old and new ids</returns>
        private static Dictionary<long, long> SyncTables<T>(Database dst, Database src, Func<T, T, bool> equals, Func<T, long> getId, Action<T> beforeInsert = null) where T : class, new()
        {
            var ret = new Dictionary<long, long>();
            var dstTable = dst.QueryAll<T>();
            foreach (var item in src.QueryAll<T>())
            {
                var existing = GetIdentical(dstTable, item, equals);
                if (existing != null)
                {
                    // This item exists, add map old id to new id
                    ret.Add(getId(item), getId(existing));
                }
                else
                {
                    // This item doesn't exist, add it to the destination and add map old id to new id
                    long patientId = getId(item);
                    beforeInsert?.Invoke(item);
                    dst.Insert(item);

                    ret.Add(patientId, getId(item));
                }
            }
            return ret;
        }

        /// <summary>
        /// Inserts missing sessions (with their graphs and markers) and maps old session ids to new ones
        /// </summary>
        private static Dictionary<long, long> SyncSessionTables<T>(Database dst, Database src,
            Dictionary<long, long> patientIds, Dictionary<long, long> userIds,
            Dictionary<long, long> conditionIds, Dictionary<long, long> painTypeIds) where T : Session, new()
        {
            var ret = new Dictionary<long, long>();
            var dstTable = dst.QueryAll<T>();
            foreach (var item in src.QueryAll<T>())
            {
                long patientId = item.Id;
                item.PatientId = item.PatientId == 0 ? 0 : patientIds[item.PatientId];
                item.TherapistId = item.TherapistId == 0 ? 0 : userIds[item.TherapistId];
                item.ConditionId = item.ConditionId == 0 ? 0 : conditionIds[item.ConditionId];
                item.PainTypeId = item.PainTypeId == 0 ? 0 : painTypeIds[item.PainTypeId];

                var existing = GetIdentical(dstTable, item, SessionEqual);
                if (existing != null)
                {
                    // This session exists, map old id to new id
                    ret.Add(patientId, existing.Id);
                }
                else
                {
                    // This session doesn't exist in the destination database, insert it
                    var graph = src.QueryById<Graph>(item.GraphId);
                    if (graph != null)
                    {
                        dst.Insert(graph);
                        var markers = src.Query<GraphMarker>("SELECT * FROM graphmarkers WHERE graphid=?", item.GraphId);
                        foreach (var marker in markers)
                        {
                            marker.GraphId = graph.Id;
                            dst.Insert(marker);
                        }
                        item.GraphId = graph.Id;
                    }
                    dst.Insert(item);

                    ret.Add(patientId, item.Id);
                }
            }
            return ret;
        }

        /// <summary>
        /// Similar method to SyncSessionTables, but for GameSessions which are not considered
        /// Sessions since they are not present in the session table
        /// </summary>
        private static Dictionary<long, long> SyncGameSessionTables<T>(Database dst, Database src,
            Dictionary<long, long> patientIds, Dictionary<long, long> userIds) where T : GameSession, new()
        {
            var ret = new Dictionary<long, long>();
            var dstTable = dst.QueryAll<T>();
            foreach (var item in src.QueryAll<T>())
            {
                long patientId = item.Id;
                item.PatientId = item.PatientId == 0 ? 0 : patientIds[item.PatientId];
                item.TherapistId = item.TherapistId == 0 ? 0 : userIds[item.TherapistId];

                var existing = GetIdentical(dstTable, item, GameSessionEqual);
                if (existing != null)
                {
                    // This session exists, map old id to new id
                    ret.Add(patientId, existing.Id);
                }
                else
                {
                    // This session doesn't exist in the destination database, insert it
                    dst.Insert(item);

                    ret.Add(patientId, item.Id);
                }
            }
            return ret;
        }

        /// <summary>
        /// Retrieve device reports with ids of their sessions.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="getid">This method will be called on contained session ids and result will be put into the returned list</param>
        private static IEnumerable<Tuple<DeviceReport, long[]>> GetDeviceReports(Database db, Func<long, long> getid)
        {
            var reports = db.QueryAll<DeviceReport>();
            var reportToSessions = db.QueryAll<DeviceReportToSession>();

            return reports.Select(r => new Tuple<DeviceReport, long[]>(r, reportToSessions
                    .Where(x => x.ReportId == r.Id)
                    .Select(x => getid(x.SessionId))
                    .ToArray()))
                .ToList();
        }

        /// <summary>
        /// Retrieve progress reports with ids of their sessions.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="getid">This method will be called on contained session ids and result will be put into the returned list</param>
        private static IEnumerable<Tuple<ProgressReport, long[]>> GetProgressReports(Database db, Func<long, long> getid)
        {
            var reports = db.QueryAll<ProgressReport>();
            var reportToSessions = db.QueryAll<ProgressReportToSession>();

            return reports.Select(r => new Tuple<ProgressReport, long[]>(r, reportToSessions
                    .Where(x => x.ProgressReportId == r.Id)
                    .Select(x => getid(x.SessionId))
                    .ToArray()))
                .ToList();
        }

        private static T GetIdentical<T>(IEnumerable<T> list, T item, Func<T, T, bool> equals) where T : class
        {
            foreach (var other in list)
            {
                if (equals(item, other))
                {
                    return other;
                }
            }
            return null;
        }

        private static bool NotEquals<T>(T a, T b)
        {
            return false;
        }

        private static bool UsersEqual(User a, User b)
        {
            return a.Login == b.Login
                && a.Password == b.Password
                && a.PasswordPbkdf2 == b.PasswordPbkdf2
                && a.Name == b.Name
                && a.IdNumber == b.IdNumber
                && a.Address == b.Address
                && a.PostCode == b.PostCode
                && a.Country == b.Country
                && a.Phone == b.Phone
                && a.SecretQuestion == b.SecretQuestion
                && a.SecretAnswer == b.SecretAnswer;
        }

        private static bool ReferrersEqual(Referrer a, Referrer b)
        {
            return a.Name == b.Name
                && a.Phone == b.Phone
                && a.Address == b.Address;
        }

        private static bool PatientsEqual(Patient a, Patient b)
        {
            // note: different patient ID is ok, we solve it by creating new ID
            return  a.FirstName == b.FirstName
                && a.Surname == b.Surname
                && a.PostCode == b.PostCode
                && a.NhsNumber == b.NhsNumber
                && a.Notes == b.Notes
                && a.HomePhone == b.HomePhone
                && a.WorkPhone == b.WorkPhone
                && a.Sex == b.Sex
                && a.HospitalNumber == b.HospitalNumber
                && a.Country == b.Country
                && a.DateOfBirth == b.DateOfBirth;
        }

        private static bool SessionEqual(Session a, Session b)
        {
            return a.PatientId == b.PatientId
                && a.Date == b.Date
                && a.Comments == b.Comments
                && a.Protocol == b.Protocol
                && a.TherapistId == b.TherapistId;
        }

        private static bool GameSessionEqual(GameSession a, GameSession b)
        {
            return a.PatientId == b.PatientId
                && a.Date == b.Date
                && a.TherapistId == b.TherapistId;
        }

        private static bool DeviceReportEqual(DeviceReport a, DeviceReport b)
        {
            return  a.PatientId == b.PatientId
                && a.Date == b.Date;
        }

        private static bool ProgressReportEqual(ProgressReport a, ProgressReport b)
        {
            return a.PatientId == b.PatientId
                && a.Date == b.Date
                && a.TherapistId == b.TherapistId;
        }

        private static bool ArraysEqual(long[] a, long[] b)
        {
            return a.All(ax => b.Any(bx => ax == bx)) && b.All(bx => a.Any(ax => ax == bx));
        }

        /// <summary>
        /// Compares two samples for equality by going through both until either end of the arrays or until difference is found.
        /// </summary>
        private static bool SamplesEqual(Sample[] a, Sample[] b)
        {
            if (a == null && b == null)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }
	}
}
