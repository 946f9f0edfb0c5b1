/*
 * Reads and saves options through the ProxyManager, one packet per call with the request name
 * written first. SaveAll packs every option into a single request instead of calling Save once per
 * option.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Proxies
{
    class OptionProxyRepository : IOptionRepository
    {
		private ProxyManager manager;

		public OptionProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

		public IEnumerable<Option> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IOptionRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadOption());
		}

		public void SaveAll(IEnumerable<Option> options)
		{
			var writer = new PacketWriter();
			writer.Write("IOptionRepository.SaveAll");
			// ToArray materialises the sequence once, and then the callback writes each element.
			writer.WriteArray(options.ToArray(), (x) => writer.Write(x));
			manager.Send(writer);
		}
		public void Save(Option option)
		{
			var writer = new PacketWriter();
			writer.Write("IOptionRepository.Save");
			writer.Write(option);
			manager.Send(writer);
		}
    }
}
