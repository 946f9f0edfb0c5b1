/*
 * Reads and writes sessions spread over seven typed tables: open display, ETS, templates,
 * work/rest, device, simplex and RalveTro. Read methods query each table, merge the results sorted
 * by Date, and attach stored attachments fetched in one query over all attachments. Writes pair
 * the session row with its graph inside a transaction. On Remove, a session linked to a device or
 * progress report is not deleted but detached by setting PatientId to 0, and the patientid!=0
 * filter in GetAll then hides it from GetAllWithPatients.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Repositories
{
    public class SessionRepository : ISessionRepository
    {
        protected Database db { get => Database.Instance; }

        private IGraphRepository graphRepo = new GraphRepository();
        private IProgressReportRepository progressRepo = new ProgressReportRepository();
        private IDeviceReportRepository deviceRepo = new DeviceReportRepository();
        private IConditionRepository conditionRepo = new ConditionRepository();
        private IPainTypeRepository painTypeRepo = new PainTypeRepository();
        private IAttachmentRepository attachmentRepo = new AttachmentRepository();
        private IElectrodePlacementRepository elecRepo = new ElectrodePlacementRepository();

        /// <summary>
        /// Detached sessions are left out. Patients are loaded once into an id map, and a session
        /// whose PatientId has no patient row keeps Patient unset.
        /// </summary>
        public IEnumerable<Session> GetAllWithPatients()
        {
            var all = new IEnumerable<Session>[] {
                    GetAll<OpenDisplaySession>(),
                    GetAll<EtsSession>(),
                    GetAll<TemplatesSession>(),
                    GetAll<WorkRestSession>(),
                    GetAll<DeviceSession>(),
                    GetAll<SimplexSession>(),
                    GetAll<RalveTroSession>()}.SelectMany(x => x).OrderBy(s => s.Date).ToList();

            var patients = db.QueryAll<Patient>().ToDictionary(p => p.Id);

            foreach (var session in all)
            {
                if (patients.TryGetValue(session.PatientId, out Patient patient))
                    session.Patient = patient;
            }
            SetupAttachments(all);
            return all;
        }
        /// <summary>
        /// This filters only on patientId, so passing 0 returns the detached sessions of every
        /// type.
        /// </summary>
        public IEnumerable<Session> GetAllForPatient(long patientId)
        {
            var all = new IEnumerable<Session>[] {
                    GetAllByPatientId<OpenDisplaySession>(patientId),
                    GetAllByPatientId<EtsSession>(patientId),
                    GetAllByPatientId<TemplatesSession>(patientId),
                    GetAllByPatientId<WorkRestSession>(patientId),
                    GetAllByPatientId<DeviceSession>(patientId),
                    GetAllByPatientId<SimplexSession>(patientId),
                    GetAllByPatientId<RalveTroSession>(patientId)}.SelectMany(x => x).OrderBy(s => s.Date).ToList();
            SetupAttachments(all);
            return all;
        }
        public IEnumerable<DeviceSession> GetAllDeviceSessionsForPatient(long patientId)
        {
            var all = GetAllByPatientId<DeviceSession>(patientId).OrderBy(s => s.Date).ToList();
            SetupAttachments(all);
            return all;
        }
        /// <summary>
        /// Returns only the device sessions linked to the report through the device report join
        /// table, oldest first.
        /// </summary>
        public IEnumerable<DeviceSession> GetAllDeviceSessionsForReport(long reportId)
        {
            string sessionTable = db.TableName<DeviceSession>();
            string joinTable = db.TableName<DeviceReportToSession>();
            var all = db.Query<DeviceSession>($"SELECT s.* FROM {sessionTable} s INNER JOIN {joinTable} r ON s.id=r.sessionid WHERE r.reportid=?", reportId)
                .OrderBy(s => s.Date).ToList();
            SetupAttachments(all);
            return all;
        }
        /// <summary>
        /// Numbering is shared across all seven types: the next number is one above the highest in
        /// any table, so maxima of 3 and 7 in two tables give 8.
        /// </summary>
        public int GetNextSessionNumber(long patientId)
        {
            int[] nums = {GetMaxNumberByPatientId<OpenDisplaySession>(patientId),
                        GetMaxNumberByPatientId<EtsSession>(patientId),
                        GetMaxNumberByPatientId<TemplatesSession>(patientId),
                        GetMaxNumberByPatientId<WorkRestSession>(patientId),
                        GetMaxNumberByPatientId<DeviceSession>(patientId),
                        GetMaxNumberByPatientId<SimplexSession>(patientId),
                        GetMaxNumberByPatientId<RalveTroSession>(patientId)};

            return nums.Max() + 1;
        }
        /// <summary>
        /// Takes the highest-id row from each table, then picks the one with the latest Date among
        /// them and returns its ConditionId. A patient with no sessions gets 0.
        /// </summary>
        public long GetDefaultConditionId(long patientId)
        {
            var last = new Session[]{   GetLastByPatientId<OpenDisplaySession>(patientId),
                                GetLastByPatientId<EtsSession>(patientId),
                                GetLastByPatientId<TemplatesSession>(patientId),
                                GetLastByPatientId<WorkRestSession>(patientId),
                                GetLastByPatientId<DeviceSession>(patientId),
                                GetLastByPatientId<SimplexSession>(patientId),
                                GetLastByPatientId<RalveTroSession>(patientId)}.Where(s => s != null).OrderBy(s => s.Date).ToList();

            if (last.Count() != 0)
                return last.Last().ConditionId;
            return 0;
        }
        public void Add(Session session)
        {
            using (var tx = db.BeginTransaction())
            {
                // The graph is inserted first so its new Id can be stored in GraphId before the
                // session row is written.
                if (session.Graph != null)
                {
                    graphRepo.Add(session.Graph);
                    session.GraphId = session.Graph.Id;
                }
                db.Insert(session);
                tx.Commit();
            }
        }
        public void Update(Session session)
        {
            using (var tx = db.BeginTransaction())
            {
                db.Update(session);
                // Only a graph loaded on the object is updated; a null Graph leaves the stored
                // graph as it is.
                if (session.Graph != null)
                    graphRepo.Update(session.Graph);
                tx.Commit();
            }
        }
        public void Remove(Session session)
        {
            using (var tx = db.BeginTransaction())
            {
                // A session in use keeps its row and its graph, and only PatientId is cleared.
                // Otherwise the graph named by GraphId and the row are deleted together.
                if (IsSessionInUse(session))
                {
                    session.PatientId = 0;
                    db.Update(session);
                }
                else
                {
                    graphRepo.Remove(session.GraphId);
                    db.Delete(session);
                }

                // Attachments and electrode placements are removed in both cases.
                attachmentRepo.RemoveAllForSession(session);
                elecRepo.RemoveAllForSession(session);
                tx.Commit();
            }
        }
        public void RemoveAllForPatient(long patientId)
        {
            using (var tx = db.BeginTransaction())
            {
                // Sessions are loaded only to reach their attachments, electrode placements and
                // graphs. The rows are then deleted table by table with no in-use check, unlike in
                // Remove.
                var sessions = GetAllForPatient(patientId);

                foreach (var session in sessions)
                {
                    attachmentRepo.RemoveAllForSession(session);
                    elecRepo.RemoveAllForSession(session);
                    graphRepo.Remove(session.GraphId);
                }

                foreach (string name in Database.GetSessionTables())
                {
                    db.Execute($"DELETE FROM {name} WHERE patientid=?", patientId);
                }
                tx.Commit();
            }
        }
        private int GetMaxNumberByPatientId<T>(long id) where T : new() =>
            db.QueryValue<int>($"SELECT MAX(number) FROM {db.TableName<T>()} WHERE patientid=?", id);
        /// <summary>
        /// "Last" here means the highest id, not the latest Date.
        /// </summary>
        private T GetLastByPatientId<T>(long id) where T : new() =>
            db.QueryRow<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid=? ORDER BY id DESC LIMIT 1", id);
        private IEnumerable<T> GetAllByPatientId<T>(long id) where T : new() => 
            db.Query<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid=?", id);
        /// <summary>
        /// The patientid!=0 filter hides sessions that Remove has detached.
        /// </summary>
        private IEnumerable<T> GetAll<T>() where T : new() => 
            db.Query<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid!=0");
        /// <summary>
        /// Only device and work/rest sessions can be referenced by reports, so a session of any
        /// other type is never in use.
        /// </summary>
        private bool IsSessionInUse(Session session)
        {
            var device = session as DeviceSession;
            var progress = session as WorkRestSession;
            return device != null && deviceRepo.IsSessionInUse(device) || 
                progress != null && progressRepo.IsSessionInUse(progress);
        }
        /// <summary>
        /// Loads every attachment once and indexes it by session type and then by session id, since
        /// sessions of different types sit in separate tables. Sessions without attachments keep
        /// their existing Attachments value.
        /// </summary>
        private void SetupAttachments(IEnumerable<Session> sessions)
        {
            var sessionTypes = db.QueryAll<Attachment>().GroupBy(a => a.SessionType)
                                                        .ToDictionary(g => g.Key, g => g.GroupBy(a => a.SessionId)
                                                        .ToDictionary(gg => gg.Key));
            foreach (var session in sessions)
            {
                int type = Database.GetSessionType(session);

                if (sessionTypes.ContainsKey(type) && sessionTypes[type].ContainsKey(session.Id))
                    session.Attachments = sessionTypes[type][session.Id].ToArray();
            }
        }
    }
}
