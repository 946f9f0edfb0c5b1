/*
 * Sends saved-device queries and changes to the central service. Each method writes an operation
 * name and then its arguments to a new PacketWriter. ProxyManager.Send returns a PacketReader, and
 * the method reads its typed result from it. Devices can be looked up either by record number or
 * by a 64-bit unsigned address.
 */
using ObnoTec.Data;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    internal class SavedDeviceProxyRepository : ISavedDeviceRepository
    {
        private ProxyManager manager;

        public SavedDeviceProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        // ISavedDeviceRepository

        public SavedDevice GetByAddress(ulong address)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISavedDeviceRepository.GetByAddress");
            // The address is written as an unsigned 64-bit value, unlike the signed record numbers
            // used by GetById and Remove.
            writer.Write(address);
            return manager.Send(writer).ReadSavedDevice();
        }

        // IRepository<SavedDevice>

        public IEnumerable<SavedDevice> GetAll()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISavedDeviceRepository.GetAll");
            PacketReader reader = manager.Send(writer);
            // The lambda reads each device from the same reader that holds the reply, once for
            // each element ReadArray asks for.
            return reader.ReadArray(() => reader.ReadSavedDevice());
        }

        public SavedDevice GetById(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISavedDeviceRepository.GetById");
            writer.Write(id);
            return manager.Send(writer).ReadSavedDevice();
        }

        public void Add(SavedDevice item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISavedDeviceRepository.Add");
            writer.Write(item);
            PacketReader reader = manager.Send(writer);
            // The new record number comes back in the reply and is written into the caller's item.
            item.Id = reader.ReadInt64();
        }

        public void Update(SavedDevice item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISavedDeviceRepository.Update");
            writer.Write(item);
            // The reply is never read.
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("ISavedDeviceRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
