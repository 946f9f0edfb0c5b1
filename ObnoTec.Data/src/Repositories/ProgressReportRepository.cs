/*
 * Stores progress reports and their links to work/rest sessions, which are kept as report id and
 * session id pairs in a separate join table. GetAllForPatient turns those links into a sorted
 * session number list per report, and GetSessions loads the linked sessions by date. Writes keep
 * both tables in step inside a transaction: join rows are added after the report insert and
 * deleted along with a report or with all of a patient's reports.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ObnoTec.Models;
using ObnoTec.Models.Helpers;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Repositories
{
    public class ProgressReportRepository : IProgressReportRepository
    {
        /// <summary>
        /// Both table names are resolved once in the constructor and reused by every query.
        /// </summary>
        private string table;
        private string joinTable;
        protected Database db { get => Database.Instance; }

        private IConditionRepository conditionRepo = new ConditionRepository();
        private IPainTypeRepository painTypeRepo = new PainTypeRepository();

        public ProgressReportRepository()
        {
            table = db.TableName<ProgressReport>();
            joinTable = db.TableName<ProgressReportToSession>();
        }

        public IEnumerable<ProgressReport> GetAll() => db.QueryAll<ProgressReport>();
        public System.Collections.Generic.IEnumerable<ProgressReport> GetAllForPatient(Patient patient)
        {
            string sessionTable = db.TableName<WorkRestSession>();
            var reports = db.Query<ProgressReport>($"SELECT * FROM {table} WHERE patientid=?", patient.Id);
            var reportIds = reports.Select(r => (object)r.Id).ToArray();
            Dictionary<long, int[]> sessionNums = new Dictionary<long, int[]>();

            // This is skipped when the patient has no reports, so an empty IN list is never sent
            // and sessionNums stays empty.
            if (reportIds.Length != 0)
            {
                // Link rows (report 5, session number 3), (5, 1) and (6, 2) give {5: [1, 3], 6:
                // [2]}, so report 5 shows "1, 3". Reports without links keep their SessionNumbers.
                sessionNums = db.Query<SessionInfo>($"SELECT s.number AS sessionnumber, r.progressreportid AS reportid FROM {sessionTable} s INNER JOIN {joinTable} r ON s.id=r.sessionid WHERE r.progressreportid IN (???)", reportIds)
                    .GroupBy(s => s.ReportId, s => s.SessionNumber)
                    .ToDictionary(s => s.Key, s => s.OrderBy(x => x).ToArray());
            }

            foreach (var report in reports)
            {
                report.Patient = patient;

                if (sessionNums.ContainsKey(report.Id))
                    report.SessionNumbers = string.Join(", ", sessionNums[report.Id]);
            }
            return reports;
        }
        public IEnumerable<WorkRestSession> GetSessions(ProgressReport report)
        {
            const string workRestFilter = "SELECT s.* FROM workrestsessions s INNER JOIN {0} p ON s.id=p.sessionid WHERE p.progressreportid=?";
            var reportSessions = db.Query<WorkRestSession>(string.Format(workRestFilter, joinTable), report.Id)
                .OrderBy(s => s.Date);

            return reportSessions.ToList();
        }
        /// <summary>
        /// The next number is the patient's highest report number plus one, so 1, 2 and 4 give 5. A
        /// patient with no reports gets 1.
        /// </summary>
        public int GetNextReportNumber(Patient patient)
        {
            var reports = db.Query<ProgressReport>($"SELECT number FROM {table} WHERE patientid=?", patient.Id);
            if (reports.Count() == 0)
            {
                return 1;
            }
            else
            {
                return reports.Max(s => s.Number) + 1;
            }
        }
        /// <summary>
        /// Any join row naming the session counts. SessionRepository uses this to keep such
        /// sessions rather than delete them.
        /// </summary>
        public bool IsSessionInUse(WorkRestSession session) =>
            db.QueryValue<int>($"SELECT COUNT(*) FROM {joinTable} WHERE sessionid=?", session.Id) > 0;
        public void Add(ProgressReport item)
        {
            using (var tx = db.BeginTransaction())
            {
                db.Insert(item);
                // Uses item.Id after the insert and writes one join row per session in
                // item.Sessions.
                foreach (var s in item.Sessions)
                {
                    db.Insert(new ProgressReportToSession() { ProgressReportId=item.Id, SessionId=s.Id });
                }
                tx.Commit();
            }
        }
        public void Update(ProgressReport item) => db.Update(item);
        public void Remove(long itemId)
        {
            using (var tx = db.BeginTransaction())
            {
                db.DeleteById<ProgressReport>(itemId);
                db.Execute($"DELETE FROM {joinTable} WHERE progressreportid=?", itemId);
                tx.Commit();
            }
        }
        public void RemoveAllForPatient(long patientId)
        {
            using (var tx = db.BeginTransaction())
            {
                // A stub patient holding only the id is enough here, since GetAllForPatient is
                // used just to collect report ids.
                var reports = GetAllForPatient(new Patient() { Id = patientId });
                if (reports.Count() > 0)
                {
                    object[] ids = reports.Select(r => (object)r.Id).ToArray();
                    db.Execute($"DELETE FROM {joinTable} WHERE progressreportid IN (???)", ids);
                }
                db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
                tx.Commit();
            }
        }
    }
}
