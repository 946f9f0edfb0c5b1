/*
 * Contract for an open-display session record: ids linking graph, patient, therapist, condition
 * and pain type, plus number, date, protocol, device, timing and notes.
 */
using System;
using ObnoTec.Models.Channels;

namespace ObnoTec.Models.Sessions;

public interface IOpenDisplaySession
{
   long Id { get; set; }
   long GraphId { get; set; }
   long PatientId { get; set; }
   long TherapistId { get; set; }
   long ConditionId { get; set; }
   long PainTypeId { get; set; }
   int Number { get; set; }
   DateTime Date { get; set; }
   ProtocolType Protocol { get; set; }
   string Device { get; set; }
   string Comments { get; set; }
   TimeSpan TotalTime { get; set; }
   bool HasTwoChannels { get; set; }
   string Notes { get; set; }
   /// <summary>
   /// Both channels have getters only, so implementers supply the instances.
   /// </summary>
   OpenDisplayChannel Channel1 { get; }
   OpenDisplayChannel Channel2 { get; }
}
