/*
 * Sends graph requests through the shared ProxyManager, building one fresh PacketWriter per call
 * with the request name first. UpdateSettings differs from Update in writing two fields, the graph
 * id and then the settings object. Like the other write calls, it reads nothing back.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class GraphProxyRepository : IGraphRepository
    {
		private ProxyManager manager;

		public GraphProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

		public void UpdateSettings(long graphId, GraphSettings settings)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphRepository.UpdateSettings");
			writer.Write(graphId);
			// The id must be written before the settings, because swapping the two writes changes
			// the packet layout.
			writer.Write(settings);
			manager.Send(writer);
		}

		public IEnumerable<Graph> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IGraphRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadGraph());
		}

		public Graph GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadGraph();
		}

		public void Add(Graph item)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// Id is overwritten with the key the reply returns.
			item.Id = reader.ReadInt64();
		}

		public void Update(Graph item)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphRepository.Remove");
			writer.Write(id);
			manager.Send(writer);
		}
    }
}
