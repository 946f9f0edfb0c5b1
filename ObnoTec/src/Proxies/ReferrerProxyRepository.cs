/*
 * Sends referrer queries and changes to the central service and returns what it replies. Every
 * method follows one pattern: build a new PacketWriter, write the operation name, write the
 * arguments, pass it to ProxyManager.Send, then read the reply from the returned PacketReader. No
 * state is kept between calls.
 */
using ObnoTec.Data;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    internal class ReferrerProxyRepository : IReferrerRepository
    {
        private ProxyManager manager;

        public ReferrerProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        // IReferrerRepository

        public bool HasProgressReport(Referrer referrer)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IReferrerRepository.HasProgressReport");
            // The whole referrer is written after the operation name, in that order.
            writer.Write(referrer);
            return manager.Send(writer).ReadBoolean();
        }

        // IRepository<Referrer>

        public IEnumerable<Referrer> GetAll()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IReferrerRepository.GetAll");
            PacketReader reader = manager.Send(writer);
            // ReadArray calls the lambda once for each element, and the lambda reads each record
            // from the same reply reader.
            return reader.ReadArray(() => reader.ReadReferrer());
        }

        public Referrer GetById(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IReferrerRepository.GetById");
            writer.Write(id);
            return manager.Send(writer).ReadReferrer();
        }

        public void Add(Referrer item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IReferrerRepository.Add");
            writer.Write(item);
            PacketReader reader = manager.Send(writer);
            // The reply holds the record number assigned by the service. It is copied into the
            // caller's object so that later Update or Remove calls can refer to it.
            item.Id = reader.ReadInt64();
        }

        public void Update(Referrer item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IReferrerRepository.Update");
            writer.Write(item);
            // The reply is never read, so this call returns nothing.
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IReferrerRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
