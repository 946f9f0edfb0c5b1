/*
 * Stores, lists and deletes one patient's home report entries, and copies all of them to another
 * patient. Both the bulk insert and the copy run inside one transaction.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class HomeReportEntryRepository : Repository<HomeReportEntry>, IHomeReportEntryRepository
    {
        public IEnumerable<HomeReportEntry> GetAllForPatient(long patientId) =>
            db.Query<HomeReportEntry>($"SELECT * FROM {table} WHERE patientid=?", patientId);
        public void ClearAll(long patientId) =>
            db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
        public void CopyToOtherPatient(Patient patient, Patient target)
        {
            using (var tx = db.BeginTransaction())
            {
                // Each source entry is read, has its PatientId changed to the target, and is
                // inserted. The source patient's rows stay in place.
                foreach (var entry in GetAllForPatient(patient.Id))
                {
                    entry.PatientId = target.Id;
                    db.Insert(entry);
                }
                tx.Commit();
            }
        }
        public void InsertAll(IEnumerable<HomeReportEntry> entries)
        {
            // All entries go in under one transaction, and Commit runs only after every insert has
            // succeeded.
            using (var tx = db.BeginTransaction())
            {
                foreach (var entry in entries)
                {
                    db.Insert(entry);
                }
                tx.Commit();
            }
        }
    }
}
