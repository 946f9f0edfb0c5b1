/*
 * Home report entry repository with per-patient listing and clearing, copying entries between two
 * patients, and bulk insertion.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IHomeReportEntryRepository : IRepository<HomeReportEntry>, IRepository
    {
        IEnumerable<HomeReportEntry> GetAllForPatient(long patientId);
        void ClearAll(long patientId);
        void CopyToOtherPatient(Patient patient, Patient target);
        void InsertAll(IEnumerable<HomeReportEntry> entries);
    }
}
