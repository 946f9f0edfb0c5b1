/*
 * Writes pain type requests into a new PacketWriter as a name string plus arguments and sends them
 * through the ProxyManager given to the constructor. HasSessions sends the whole PainType and
 * reads a single Boolean back. The other members follow the same get, add, update and remove
 * pattern as the sibling proxies.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class PainTypeProxyRepository : IPainTypeRepository
    {
		private ProxyManager manager;

		public PainTypeProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public bool HasSessions(PainType painType)
        {
			var writer = new PacketWriter();
			writer.Write("IPainTypeRepository.HasSessions");
			// The entire object is serialised, not just its Id.
			writer.Write(painType);
			var reader = manager.Send(writer);
			return reader.ReadBoolean();
        }

		public IEnumerable<PainType> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IPainTypeRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadPainType());
		}

		public PainType GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IPainTypeRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadPainType();
		}

		public void Add(PainType item)
		{
			var writer = new PacketWriter();
			writer.Write("IPainTypeRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// Add writes the returned key into item.Id, which changes the caller's object.
			item.Id = reader.ReadInt64();
		}

		public void Update(PainType item)
		{
			var writer = new PacketWriter();
			writer.Write("IPainTypeRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IPainTypeRepository.Remove");
			writer.Write(id);
			manager.Send(writer);
		}
    }
}
