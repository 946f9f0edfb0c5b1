/*
 * Sends home report entry requests as packets built per call: the name string, then the arguments,
 * then Send on the ProxyManager stored by the constructor. Besides the usual get, add, update and
 * remove calls, it offers listing and clearing for one patient, copying between two patients, and
 * bulk insertion. The bulk insertion puts a whole collection into one packet.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Proxies
{
    class HomeReportEntryProxyRepository : IHomeReportEntryRepository
    {
		private ProxyManager manager;

		public HomeReportEntryProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public IEnumerable<HomeReportEntry> GetAllForPatient(long patientId)
        {
            var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.GetAllForPatient");
			writer.Write(patientId);
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadHomeReportEntry());
        }

        public void ClearAll(long patientId)
        {
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.ClearAll");
			writer.Write(patientId);
			manager.Send(writer);
		}

        public void CopyToOtherPatient(Patient patient, Patient target)
        {
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.CopyToOtherPatient");
			// Both whole Patient objects are sent, the first parameter before the second, and
			// swapping the two writes changes which patient occupies each position in the packet.
			writer.Write(patient);
			writer.Write(target);
			manager.Send(writer);
		}

        public void InsertAll(IEnumerable<HomeReportEntry> entries)
        {
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.InsertAll");
			// ToArray enumerates the sequence once, so a lazy query runs a single time before
			// writing. A null sequence makes ToArray throw before anything is sent, while an empty
			// sequence is still sent as a request.
			writer.WriteArray(entries.ToArray(), (x) => writer.Write(x));
			manager.Send(writer);
		}

		public IEnumerable<HomeReportEntry> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadHomeReportEntry());
		}

		public HomeReportEntry GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadHomeReportEntry();
		}

		public void Add(HomeReportEntry item)
		{
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// The caller's entry receives the Int64 key read from the reply.
			item.Id = reader.ReadInt64();
		}

		public void Update(HomeReportEntry item)
		{
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IHomeReportEntryRepository.Remove");
			writer.Write(id);
			manager.Send(writer);
		}
    }
}
