using System.Collections.Generic;
using ObnoTec.Data;
using ObnoTec.Models;

namespace ObnoTec;

public interface IReportRepository<TReport, TSession> : IRepository
{
   /// <summary>
   /// Get all reports.
   /// </summary>
   /// <returns>Reports.</returns>
   IEnumerable<TReport> GetAll();

   /// <summary>
   /// Get all reports that belong to the specified patient.
   /// </summary>
   /// <param name="patient">Patient.</param>
   /// <returns>Reports.</returns>
   IEnumerable<TReport> GetAllForPatient(Patient patient);

   /// <summary>
   /// Get report's sessions.
   /// </summary>
   /// <param name="report">Report.</param>
   /// <returns>Sessions.</returns>
   IEnumerable<TSession> GetSessions(TReport report);

   /// <summary>
   /// Get next available report number unique to its patient.
   /// </summary>
   /// <param name="patient">Patient.</param>
   /// <returns>Report number.</returns>
   int GetNextReportNumber(Patient patient);

   /// <summary>
   /// Is session used in any report ?
   /// </summary>
   /// <param name="session">Session</param>
   /// <returns><c>true</c> if session is in use; otherwise, <c>false</c>.</returns>
   bool IsSessionInUse(TSession session);

   /// <summary>
   /// Add report to repository.
   /// </summary>
   /// <param name="item">Report.</param>
   [SetsId("item")]
   new void Add(TReport item);

   /// <summary>
   /// Update existing report.
   /// </summary>
   /// <param name="item">Report.</param>
   new void Update(TReport item);

   /// <summary>
   /// Remove report with the specified unique id.
   /// </summary>
   /// <param name="itemId">Report's unique id.</param>
   new void Remove(long itemId);

   /// <summary>
   /// Remove all reports for a patient with the specified unique id.
   /// </summary>
   /// <param name="patientId">Patient's unique id.</param>
   void RemoveAllForPatient(long patientId);
}
