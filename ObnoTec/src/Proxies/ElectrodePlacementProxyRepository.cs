/*
 * Forwards electrode placement repository calls to the remote data service through ProxyManager.
 * Each method writes the operation name and its arguments in order, sends the packet and decodes
 * any reply.
 */
using System.Collections.Generic;

using ObnoTec.Common;
using ObnoTec.Data;
using ObnoTec.Models;

namespace ObnoTec.Proxies
{
    class ElectrodePlacementProxyRepository : IElectrodePlacementRepository
    {
        ProxyManager manager;

        public ElectrodePlacementProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        public ElectrodePlacement GetForSession(Session session)
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.GetForSession");
            writer.Write(session);
            var reader = manager.Send(writer);
            // A session's placement comes back as a single record, read with the same
            // ReadElectrodePlacement that GetById uses.
            return reader.ReadElectrodePlacement();
        }

        public void RemoveAllForSession(Session session)
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.RemoveAllForSession");
            writer.Write(session);
            // Sends the request without reading any reply.
            manager.Send(writer);
        }

        public IEnumerable<ElectrodePlacement> GetAll()
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.GetAll");
            var reader = manager.Send(writer);
            // Each array element is decoded by ReadElectrodePlacement on the reader the send
            // returned.
            return reader.ReadArray(() => reader.ReadElectrodePlacement());
        }

        public ElectrodePlacement GetById(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.GetById");
            writer.Write(id);
            var reader = manager.Send(writer);
            return reader.ReadElectrodePlacement();
        }

        public void Add(ElectrodePlacement item)
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.Add");
            writer.Write(item);
            var reader = manager.Send(writer);
            // The id assigned by the service is written onto the item, so later Update and Remove
            // calls can refer to it.
            item.Id = reader.ReadInt64();
        }

        public void Update(ElectrodePlacement item)
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.Update");
            writer.Write(item);
            // Update sends the whole placement and reads nothing back.
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IElectrodePlacementRepository.Remove");
            // Only the id is sent for removal.
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
