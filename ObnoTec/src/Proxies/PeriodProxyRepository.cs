/*
 * Serialises period requests into a new PacketWriter per call and sends them through the stored
 * ProxyManager. GetAllWithAuthors and GetAll send different request names but decode the reply the
 * same way, with ReadPeriod per element. Both replies must therefore carry periods in the layout
 * that ReadPeriod expects.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class PeriodProxyRepository : IPeriodRepository
    {
		private ProxyManager manager;

		public PeriodProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public IEnumerable<Period> GetAllWithAuthors()
        {
            var writer = new PacketWriter();
			writer.Write("IPeriodRepository.GetAllWithAuthors");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadPeriod());
        }

        public bool NameExists(string name)
        {
			var writer = new PacketWriter();
			writer.Write("IPeriodRepository.NameExists");
			writer.Write(name);
			var reader = manager.Send(writer);
			return reader.ReadBoolean();
        }

		public IEnumerable<Period> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IPeriodRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadPeriod());
		}

		public Period GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IPeriodRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadPeriod();
		}

		public void Add(Period item)
		{
			var writer = new PacketWriter();
			writer.Write("IPeriodRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// The Int64 from the reply replaces item.Id on the caller's period.
			item.Id = reader.ReadInt64();
		}

		public void Update(Period item)
		{
			var writer = new PacketWriter();
			writer.Write("IPeriodRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IPeriodRepository.Remove");
			writer.Write(id);
			// Remove, like Update, discards the reader that Send returns, so nothing in the reply
			// is read.
			manager.Send(writer);
		}
    }
}
