/*
 * Sends treatment-session requests to the central service and decodes the replies. Each call
 * writes an operation name followed by its arguments to a new PacketWriter, sends it through
 * ProxyManager, and reads the result from the PacketReader that comes back. Queries can return
 * plain sessions through ReadSession, or device sessions through ReadDeviceSession, which uses a
 * separate record reader. They can also return single numbers that the service works out for a
 * patient. This store differs from the others in one way: Remove sends the whole session, not just
 * its record number.
 */
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    internal class SessionProxyRepository : ISessionRepository
    {
        private ProxyManager manager;

        public SessionProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        // ISessionRepository

        public IEnumerable<Session> GetAllWithPatients()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.GetAllWithPatients");
            PacketReader reader = manager.Send(writer);
            // Each element is read by the lambda from the same reply reader.
            return reader.ReadArray(() => reader.ReadSession());
        }

        public IEnumerable<Session> GetAllForPatient(long patientId)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.GetAllForPatient");
            writer.Write(patientId);
            PacketReader reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadSession());
        }

        public IEnumerable<DeviceSession> GetAllDeviceSessionsForPatient(long patientId)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.GetAllDeviceSessionsForPatient");
            writer.Write(patientId);
            PacketReader reader = manager.Send(writer);
            // Device sessions use ReadDeviceSession, not ReadSession, so each reply must be
            // decoded with the reader that matches its operation.
            return reader.ReadArray(() => reader.ReadDeviceSession());
        }

        public IEnumerable<DeviceSession> GetAllDeviceSessionsForReport(long reportId)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.GetAllDeviceSessionsForReport");
            writer.Write(reportId);
            PacketReader reader = manager.Send(writer);
            // This query is keyed by a report number, not a patient number, but the reply is read
            // the same way.
            return reader.ReadArray(() => reader.ReadDeviceSession());
        }

        public int GetNextSessionNumber(long patientId)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.GetNextSessionNumber");
            writer.Write(patientId);
            // The reply is a 32-bit number, not the 64-bit values used for record numbers.
            return manager.Send(writer).ReadInt32();
        }

        public long GetDefaultConditionId(long patientId)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.GetDefaultConditionId");
            writer.Write(patientId);
            // The condition number comes back as a 64-bit value.
            return manager.Send(writer).ReadInt64();
        }

        public void Add(Session session)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.Add");
            writer.Write(session);
            PacketReader reader = manager.Send(writer);
            // The service's new record number is written into the caller's session.
            session.Id = reader.ReadInt64();
        }

        public void Update(Session session)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.Update");
            writer.Write(session);
            manager.Send(writer);
        }

        public void Remove(Session session)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.Remove");
            // The full session is serialised here, where other stores' Remove methods send only a
            // number.
            writer.Write(session);
            manager.Send(writer);
        }

        public void RemoveAllForPatient(long patientId)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISessionRepository.RemoveAllForPatient");
            writer.Write(patientId);
            // A single request covers every session of the patient, and its reply is never read.
            manager.Send(writer);
        }
    }
}
