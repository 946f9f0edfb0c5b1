/*
 * Stores patients through the shared database and adds patient-specific queries: the single
 * default patient, the next numeric patient id, a duplicate id check, and a cascading remove.
 * Remove deletes the patient row and then the patient's sessions, progress reports, device
 * reports, home report entries and game storage inside one transaction.
 */
using System;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class PatientRepository : Repository<Patient>, IPatientRepository
    {
        public override System.Collections.Generic.IEnumerable<Patient> GetAll() => 
            db.Query<Patient>($"SELECT * FROM {table}");
        public Patient GetDefaultPatient() => db.QueryRow<Patient>($"SELECT * FROM {table} WHERE isdefault=1");
        /// <summary>
        /// Patient ids are strings, and only those that parse as Int32 count: "7", "12" and "A3"
        /// give 13, and no numeric ids give 1.
        /// </summary>
        public int GetNextPatientId()
        {
            int next = 0;
            var patients = db.Query<Patient>($"SELECT patientid FROM {table}");

            foreach (Patient patient in patients)
            {
                if (Int32.TryParse(patient.PatientId, out int iId))
                {
                    next = Math.Max(next, iId);
                }
            }
            return next + 1;
        }
        /// <summary>
        /// except is the row id to ignore, so a patient being edited does not clash with its own
        /// patient id.
        /// </summary>
        public bool PatientIdExists(string patientId, long except) =>
            db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE id!=? AND patientid=?", except, patientId) != 0;
        public void SetDefaultPatient(Patient patient)
        {
            using (var tx = db.BeginTransaction())
            {
                // Clearing every row first leaves at most one default, and a null patient leaves
                // none.
                db.Execute($"UPDATE {table} SET isdefault=?", false);
                if (patient != null)
                {
                    db.Execute($"UPDATE {table} SET isdefault=? WHERE id=?", true, patient.Id);
                }
                tx.Commit();
            }
        }
        public override void Remove(long patientId)
        {
            SessionRepository sessions = new SessionRepository();
            ProgressReportRepository reports = new ProgressReportRepository();
            DeviceReportRepository dreports = new DeviceReportRepository();
            HomeReportEntryRepository homeReport = new HomeReportEntryRepository();
            GameStorageRepository games = new GameStorageRepository();

            using (var tx = db.BeginTransaction())
            {
                db.DeleteById<Patient>(patientId);

                sessions.RemoveAllForPatient(patientId);
                reports.RemoveAllForPatient(patientId);
                dreports.RemoveAllForPatient(patientId);
                homeReport.ClearAll(patientId);
                games.ClearAll(patientId);
                tx.Commit();
            }
        }
    }
}
