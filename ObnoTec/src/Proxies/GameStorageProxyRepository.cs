/*
 * Forwards game storage repository calls to the remote data service through ProxyManager. Each
 * request is the operation name followed by its arguments, and each reply is decoded as one
 * storage record, an array of them, or a new id.
 */
using System.Collections.Generic;

using ObnoTec.Common;
using ObnoTec.Data;
using ObnoTec.Models;

namespace ObnoTec.Proxies
{
    class GameStorageProxyRepository : IGameStorageRepository
    {
        ProxyManager manager;

        public GameStorageProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        public GameStorage GetByGameAndPatient(string game, long patientId)
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.GetByGameAndPatient");
            // The game name is written before the patient id, and this order must match the order
            // in which the service reads them.
            writer.Write(game);
            writer.Write(patientId);
            var reader = manager.Send(writer);
            return reader.ReadGameStorage();
        }

        public void ClearAll(long patientId)
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.ClearAll");
            writer.Write(patientId);
            // ClearAll sends only the patient id and reads no reply.
            manager.Send(writer);
        }

        public IEnumerable<GameStorage> GetAll()
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.GetAll");
            var reader = manager.Send(writer);
            // Each element of the reply array is decoded by ReadGameStorage.
            return reader.ReadArray(() => reader.ReadGameStorage());
        }

        public GameStorage GetById(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.GetById");
            writer.Write(id);
            var reader = manager.Send(writer);
            return reader.ReadGameStorage();
        }

        public void Add(GameStorage item)
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.Add");
            writer.Write(item);
            var reader = manager.Send(writer);
            // Writes the service-assigned id back onto the storage item.
            item.Id = reader.ReadInt64();
        }

        public void Update(GameStorage item)
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.Update");
            writer.Write(item);
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IGameStorageRepository.Remove");
            // Removal needs only the id; nothing is read back.
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
