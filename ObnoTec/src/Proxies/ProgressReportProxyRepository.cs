/*
 * Packs progress report requests into a fresh PacketWriter per call, name first and arguments
 * after, and sends them through the ProxyManager held from construction. Several calls pass whole
 * model objects rather than ids. A Patient is sent to list reports or to get the next report
 * number, a ProgressReport to fetch its WorkRestSession list, and a WorkRestSession to ask whether
 * it is in use. There is no GetById, and removal can target one report by id or every report of a
 * patient by patient id.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class ProgressReportProxyRepository : IProgressReportRepository
    {
		private ProxyManager manager;

		public ProgressReportProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public IEnumerable<ProgressReport> GetAll()
        {
            var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadProgressReport());
        }

        public IEnumerable<ProgressReport> GetAllForPatient(Patient patient)
        {
			var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.GetAllForPatient");
			writer.Write(patient);
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadProgressReport());
		}

        public IEnumerable<WorkRestSession> GetSessions(ProgressReport report)
        {
			var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.GetSessions");
			writer.Write(report);
			var reader = manager.Send(writer);
			// Each element of this reply is decoded as a WorkRestSession from the Sessions
			// namespace, not as a report.
			return reader.ReadArray(() => reader.ReadWorkRestSession());
		}

        public int GetNextReportNumber(Patient patient)
        {
            var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.GetNextReportNumber");
			writer.Write(patient);
			var reader = manager.Send(writer);
			return reader.ReadInt32();
        }

        public bool IsSessionInUse(WorkRestSession session)
        {
            var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.IsSessionInUse");
			writer.Write(session);
			var reader = manager.Send(writer);
			return reader.ReadBoolean();
        }

		public void Add(ProgressReport item)
		{
			var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// The new report's Int64 key is stored back into the caller's item.
			item.Id = reader.ReadInt64();
		}

		public void Update(ProgressReport item)
		{
			var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long itemId)
		{
			var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.Remove");
			writer.Write(itemId);
			manager.Send(writer);
		}

        public void RemoveAllForPatient(long patientId)
        {
            var writer = new PacketWriter();
			writer.Write("IProgressReportRepository.RemoveAllForPatient");
			writer.Write(patientId);
			// The patient is identified here by its long id, whereas GetAllForPatient sends the
			// whole Patient object.
			manager.Send(writer);
		}
    }
}
