/*
 * Sends report-template requests to the central service. Each method writes an operation name and
 * then its arguments to a new PacketWriter, sends it through ProxyManager, and reads the reply.
 * Templates can be fetched by record number or by name. A separate query only checks whether a
 * name exists. Add writes the record number assigned by the service back into the template.
 */
using ObnoTec.Data;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    internal class TemplateProxyRepository : ITemplateRepository
    {
        private ProxyManager manager;

        public TemplateProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        // ITemplateRepository

        public IEnumerable<Template> GetAllWithAuthors()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.GetAllWithAuthors");
            PacketReader reader = manager.Send(writer);
            // The reply is read exactly as in GetAll, one template per ReadArray element. Only the
            // operation name sent differs.
            return reader.ReadArray(() => reader.ReadTemplate());
        }

        public bool NameExists(string name)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.NameExists");
            writer.Write(name);
            // The name is sent as written, and only a boolean comes back.
            return manager.Send(writer).ReadBoolean();
        }

        public Template GetByName(string name)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.GetByName");
            writer.Write(name);
            // Same request shape as NameExists, but the reply holds a full template record.
            return manager.Send(writer).ReadTemplate();
        }

        // IRepository<Template>

        public IEnumerable<Template> GetAll()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.GetAll");
            PacketReader reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadTemplate());
        }

        public Template GetById(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.GetById");
            writer.Write(id);
            return manager.Send(writer).ReadTemplate();
        }

        public void Add(Template item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.Add");
            writer.Write(item);
            PacketReader reader = manager.Send(writer);
            // The reply's 64-bit record number becomes the template's Id.
            item.Id = reader.ReadInt64();
        }

        public void Update(Template item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.Update");
            writer.Write(item);
            // The reply is never read.
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ITemplateRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
