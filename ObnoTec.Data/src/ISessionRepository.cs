using System.Collections;
using System.Collections.Generic;
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec;

public interface ISessionRepository : IRepository
{
   /// <summary>
   /// Get all sessions with the name and surname of the patient of each of them.
   /// </summary>
   /// <returns>Sessions.</returns>
   IEnumerable<Session> GetAllWithPatients();

   /// <summary>
   /// Get all session that belong to the specified patient.
   /// <para>ORDER : DESC BY DATE</para>
   /// </summary>
   /// <param name="patientId">Patient unique id.</param>
   /// <returns>Sessions</returns>
   IEnumerable<Session> GetAllForPatient(long patientId);

   /// <summary>
   /// Get all session that belong to the specified patient.
   /// <para>ORDER : DESC BY DATE</para>
   /// </summary>
   /// <param name="patientId">Patient unique id.</param>
   /// <returns>Sessions</returns>
   IEnumerable<DeviceSession> GetAllDeviceSessionsForPatient(long patientId);

   IEnumerable<DeviceSession> GetAllDeviceSessionsForReport(long reportId);

   /// <summary>
   /// Get next available session number unique to its patient.
   /// </summary>
   /// <param name="patientId">Patient unique id.</param>
   /// <returns>Session number.</returns>
   int GetNextSessionNumber(long patientId);

   /// <summary>
   /// Get Pain level to set default for patient session
   /// </summary>
   /// <returns>Pain Level</returns>
   long GetDefaultConditionId(long patientId);

   /// <summary>
   /// Add session to repository.
   /// </summary>
   /// <param name="session">Session.</param>
   [SetsId("session")]
   void Add(Session session);

   /// <summary>
   /// Update existing session.
   /// </summary>
   /// <param name="session">Session.</param>
   void Update(Session session);

   /// <summary>
   /// Remove session with the specified unique id.
   /// </summary>
   /// <param name="session">Session whose unique id to use to remove the session.</param>
   void Remove(Session session);

   /// <summary>
   /// Removes all sessions of a patient with the specified patient id.
   /// </summary>
   /// <param name="patientId">Patient unique id whose sessions are being removed.</param>
   void RemoveAllForPatient(long patientId);
}
