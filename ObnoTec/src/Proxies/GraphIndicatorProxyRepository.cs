/*
 * Forwards graph indicator requests as packets. Every method builds a fresh PacketWriter, writes
 * the request name string first and then its arguments, and hands the writer to the shared
 * ProxyManager. Where a result is expected, it decodes that result from the returned reader. No
 * state is kept between calls other than the manager reference, so the methods can be called in
 * any order.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class GraphIndicatorProxyRepository : IGraphIndicatorRepository
    {
		private ProxyManager manager;

		public GraphIndicatorProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public IEnumerable<GraphIndicator> GetAllForGraph(long graphId)
        {
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.GetAllForGraph");
			writer.Write(graphId);
			var reader = manager.Send(writer);
			// ReadArray calls the lambda once per element, and the lambda captures this same
			// reader, so each call takes the next indicator from the reply in order.
			return reader.ReadArray(() => reader.ReadGraphIndicator());
		}

        public void RemoveAllForGraph(long graphId)
        {
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.RemoveAllForGraph");
			writer.Write(graphId);
			manager.Send(writer);

		}

		public IEnumerable<GraphIndicator> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadGraphIndicator());
		}

		public GraphIndicator GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadGraphIndicator();
		}

		public void Add(GraphIndicator item)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			// The reply to Add carries only the new key, which is written back onto the caller's
			// object, so the passed item is changed in place.
			item.Id = reader.ReadInt64();
		}

		public void Update(GraphIndicator item)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IGraphIndicatorRepository.Remove");
			writer.Write(id);
			manager.Send(writer);
		}
    }
}
