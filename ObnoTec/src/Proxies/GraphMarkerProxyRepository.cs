/*
 * Sends graph marker requests the same way as the other proxies: a new PacketWriter per call, the
 * request name string, then the arguments, sent through the ProxyManager kept from construction.
 * Read methods decode the reply with ReadArray or ReadGraphMarker, while removals and updates
 * ignore whatever Send returns. The write order of the arguments is the packet layout, so it must
 * match the order in which the reply side reads them.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class GraphMarkerProxyRepository : IGraphMarkerRepository
    {
		private ProxyManager manager;

		public GraphMarkerProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public IEnumerable<string> GetCommonComments(GraphMarkerType type)
        {
            var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.GetCommonComments");
			// The enum is sent as its int value, so renumbering GraphMarkerType members changes
			// what goes into the packet for the same name.
			writer.Write((int)type);
			var reader = manager.Send(writer);
			// The reply is a list of plain strings, read with one ReadString per element.
			return reader.ReadArray(() => reader.ReadString());
        }

        public IEnumerable<GraphMarker> GetAllForGraph(long graphId)
        {
            var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.GetAllForGraph");
			writer.Write(graphId);
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadGraphMarker());
        }

        public void RemoveAllForGraph(long graphId)
        {
			var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.RemoveAllForGraph");
			writer.Write(graphId);
			manager.Send(writer);
		}

		public IEnumerable<GraphMarker> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadGraphMarker());
		}

		public GraphMarker GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadGraphMarker();
		}

		public void Add(GraphMarker item)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// Add changes the caller's marker by storing the Int64 key from the reply in Id.
			item.Id = reader.ReadInt64();
		}

		public void Update(GraphMarker item)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphMarkerRepository.Remove");
			writer.Write(id);
			manager.Send(writer);
		}

    }
}
