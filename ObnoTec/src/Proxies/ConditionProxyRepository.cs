/*
 * Forwards condition repository calls to the remote data service through ProxyManager. Each
 * request is encoded as its operation name followed by its arguments, and the reply is decoded
 * with the matching reader method.
 */
using ObnoTec.Common;
using ObnoTec.Data;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class ConditionProxyRepository : IConditionRepository
    {
        ProxyManager manager;

        public ConditionProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        public bool HasSessions(Condition condition)
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.HasSessions");
            writer.Write(condition);
            var reader = manager.Send(writer);
            // Reads a single boolean reply.
            return reader.ReadBoolean();
        }

        public void RemoveWithReplace(Condition delete, Condition replacement)
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.RemoveWithReplace");
            // The condition to delete is written before its replacement; swapping these two writes
            // would reverse which record the service removes.
            writer.Write(delete);
            writer.Write(replacement);
            manager.Send(writer);
        }

        public IEnumerable<Condition> GetAll()
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.GetAll");
            var reader = manager.Send(writer);
            // ReadCondition is called once per array element on the reply reader.
            return reader.ReadArray(() => reader.ReadCondition());
        }

        public Condition GetById(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.GetById");
            writer.Write(id);
            var reader = manager.Send(writer);
            return reader.ReadCondition();
        }

        public void Add(Condition item)
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.Add");
            writer.Write(item);
            var reader = manager.Send(writer);
            // Copies the service-assigned id onto the item so it can be updated or removed later
            // by id.
            item.Id = reader.ReadInt64();
        }

        public void Update(Condition item)
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.Update");
            writer.Write(item);
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IConditionRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
