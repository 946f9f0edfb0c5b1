/*
 * Forwards device report requests to the remote data service through ProxyManager, covering report
 * listing, per-patient numbering, session lookup and removal. Each call writes the operation name,
 * then its arguments, and sends them. It then reads a reply shaped by the operation: an array of
 * reports or sessions, a number, a flag or a new id.
 */
using System.Collections.Generic;

using ObnoTec.Common;
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Proxies
{
    class DeviceReportProxyRepository : IDeviceReportRepository
    {
        /// <summary>
        /// Set once by the constructor and used for every request.
        /// </summary>
        ProxyManager manager;

        public DeviceReportProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        public IEnumerable<DeviceReport> GetAllWithPatients()
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.GetAllWithPatients");
            var reader = manager.Send(writer);
            // Reads the reply as an array of reports; this operation and GetAll decode with the
            // same reader and differ only in the operation name sent.
            return reader.ReadArray(() => reader.ReadDeviceReport());
        }

        public IEnumerable<DeviceReport> GetAll()
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.GetAll");
            var reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadDeviceReport());
        }

        public IEnumerable<DeviceReport> GetAllForPatient(Patient patient)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.GetAllForPatient");
            writer.Write(patient);
            var reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadDeviceReport());
        }

        public IEnumerable<DeviceSession> GetSessions(DeviceReport report)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.GetSessions");
            writer.Write(report);
            var reader = manager.Send(writer);
            // A report's sessions come back as DeviceSession records rather than reports.
            return reader.ReadArray(() => reader.ReadDeviceSession());
        }

        public int GetNextReportNumber(Patient patient)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.GetNextReportNumber");
            writer.Write(patient);
            var reader = manager.Send(writer);
            // The next report number is returned by the service as a 32-bit integer.
            return reader.ReadInt32();
        }

        public bool IsSessionInUse(DeviceSession session)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.IsSessionInUse");
            writer.Write(session);
            var reader = manager.Send(writer);
            return reader.ReadBoolean();
        }

        public void Add(DeviceReport item)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.Add");
            writer.Write(item);
            var reader = manager.Send(writer);
            // Stores the id from the reply on the report object passed in.
            item.Id = reader.ReadInt64();
        }

        public void Update(DeviceReport item)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.Update");
            writer.Write(item);
            manager.Send(writer);
        }

        public void Remove(long itemId)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.Remove");
            writer.Write(itemId);
            manager.Send(writer);
        }

        public void RemoveAllForPatient(long patientId)
        {
            var writer = new PacketWriter();
            writer.Write("IDeviceReportRepository.RemoveAllForPatient");
            // Removal for a patient sends only the patient id, unlike GetAllForPatient, which
            // sends the whole patient object.
            writer.Write(patientId);
            manager.Send(writer);
        }
    }
}
