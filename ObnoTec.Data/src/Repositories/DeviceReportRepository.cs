/*
 * Handles device reports and the DeviceReportToSession join table that links each report to its
 * device sessions. The load methods also fill SessionNumbers and Patient on every returned report.
 * Add, Remove and RemoveAllForPatient change the report rows and their join rows within a single
 * transaction.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Repositories
{
    public class DeviceReportRepository : IDeviceReportRepository
    {
        private string table;
        private string joinTable;
        /// <summary>
        /// db is read from Database.Instance on every access. The constructor resolves table names
        /// through it, so the instance must exist before a repository is created.
        /// </summary>
        protected Database db { get => Database.Instance; }

        public DeviceReportRepository()
        {
            table = db.TableName<DeviceReport>();
            joinTable = db.TableName<DeviceReportToSession>();
        }

        public IEnumerable<DeviceReport> GetAll() => db.QueryAll<DeviceReport>();
        public IEnumerable<DeviceReport> GetAllWithPatients()
        {
            var reports = GetAll().ToList();
            // All patients are loaded once and keyed by id. A report whose PatientId has no match
            // gets whatever default GetOrDefault returns.
            var patients = db.QueryAll<Patient>().ToDictionary(p => p.Id);

            SetupSessionNumbers(reports);
            foreach (var report in reports)
            {
                report.Patient = patients.GetOrDefault(report.PatientId);
            }
            return reports;
        }
        public IEnumerable<DeviceReport> GetAllForPatient(Patient patient)
        {
            var reports = db.Query<DeviceReport>($"SELECT * FROM {table} WHERE patientid=?", patient.Id).ToList();

            SetupSessionNumbers(reports);
            foreach (var report in reports)
            {
                report.Patient = patient;
            }
            return reports;
        }
        /// <summary>
        /// Sessions are sorted by Date in memory after the query.
        /// </summary>
        public IEnumerable<DeviceSession> GetSessions(DeviceReport report) =>
            db.Query<DeviceSession>($"SELECT s.* FROM {db.TableName<DeviceSession>()} s INNER JOIN {joinTable} r ON s.id=r.sessionid WHERE r.reportid=?", report.Id)
                .OrderBy(s => s.Date).ToList();
        /// <summary>
        /// Returns one more than the patient's highest report number: if the highest is 3, it
        /// returns 4.
        /// </summary>
        public int GetNextReportNumber(Patient patient) =>
            db.QueryValue<int>($"SELECT MAX(number) FROM {table} WHERE patientid=?", patient.Id) + 1;
        public bool IsSessionInUse(DeviceSession session) =>
            db.QueryValue<int>($"SELECT COUNT(*) FROM {joinTable} WHERE sessionid=?", session.Id) > 0;
        public void Add(DeviceReport item)
        {
            using (var tx = db.BeginTransaction())
            {
                // The join rows use item.Id, so the report is inserted before them.
                db.Insert(item);
                // If Sessions is null, the report is stored without any links.
                foreach (var s in item.Sessions ?? new DeviceSession[0])
                {
                    db.Insert(new DeviceReportToSession() { ReportId = item.Id, SessionId = s.Id });
                }
                tx.Commit();
            }
        }
        public void Update(DeviceReport item) => db.Update(item);
        public void Remove(long itemId)
        {
            using (var tx = db.BeginTransaction())
            {
                db.DeleteById<DeviceReport>(itemId);
                // Only the report and its links are removed; the device sessions themselves stay.
                db.Execute($"DELETE FROM {joinTable} WHERE reportid=?", itemId);
                tx.Commit();
            }
        }
        public void RemoveAllForPatient(long patientId)
        {
            using (var tx = db.BeginTransaction())
            {
                // Links are deleted first because the subquery finds them through the patient's
                // reports. Deleting the reports first would leave the subquery empty and the links
                // behind.
                db.Execute($"DELETE FROM {joinTable} WHERE reportid IN (SELECT id FROM {table} WHERE patientid=?)", patientId);
                db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
                tx.Commit();
            }
        }

        private void SetupSessionNumbers(List<DeviceReport> reports)
        {
            // One query reads the links of all reports and turns them into a sorted array of
            // session numbers per report id. A report with no links gets whatever default
            // GetOrDefault returns.
            var numbers = db.Query<ObnoTec.Models.Helpers.SessionInfo>($"SELECT s.number AS sessionnumber, r.reportid AS reportid FROM {db.TableName<DeviceSession>()} s INNER JOIN {joinTable} r ON s.id=r.sessionid")
                .GroupBy(s => s.ReportId, s => s.SessionNumber)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x).ToArray());

            foreach (var report in reports)
            {
                report.SessionNumbers = numbers.GetOrDefault(report.Id);
            }
        }
    }
}
