/*
 * Sends user-account requests to the central service. Each method writes an operation name and its
 * arguments to a new PacketWriter, calls ProxyManager.Send, and reads the reply. Accounts can be
 * fetched by login, by record number, or as a list. There are two list queries, GetAll and
 * GetAllWithDeleted, which differ only in the operation name sent.
 */
using ObnoTec.Data;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    internal class UserProxyRepository : IUserRepository
    {
        private ProxyManager manager;

        public UserProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        // IUserRepository

        public bool HasAny()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.HasAny");
            // Only the operation name is sent. The reply is a single boolean.
            return manager.Send(writer).ReadBoolean();
        }

        public User GetByLogin(string login)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.GetByLogin");
            writer.Write(login);
            // The login string is sent as written, and the reply is decoded as a full user record.
            return manager.Send(writer).ReadUser();
        }

        public IEnumerable<User> GetAllWithDeleted()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.GetAllWithDeleted");
            PacketReader reader = manager.Send(writer);
            // Each user is read by the lambda from the same reply reader, once for each ReadArray
            // element.
            return reader.ReadArray(() => reader.ReadUser());
        }

        // IRepository<User>

        public IEnumerable<User> GetAll()
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.GetAll");
            PacketReader reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadUser());
        }

        public User GetById(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.GetById");
            writer.Write(id);
            return manager.Send(writer).ReadUser();
        }

        public void Add(User item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.Add");
            writer.Write(item);
            PacketReader reader = manager.Send(writer);
            // The record number assigned by the service is written into the caller's user.
            item.Id = reader.ReadInt64();
        }

        public void Update(User item)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.Update");
            writer.Write(item);
            // The reply to Update is never read, and neither is the reply to Remove below.
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write("IUserRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
