/*
 * Implements the attachment repository by forwarding each call to a remote data service through a
 * ProxyManager. Every method writes the interface-qualified operation name first, then its
 * arguments in order, and sends the packet. It then reads any reply from the returned reader in
 * the order the service writes it.
 */
using System.Collections.Generic;

using ObnoTec.Common;
using ObnoTec.Data;
using ObnoTec.Models;

namespace ObnoTec.Proxies
{
    class AttachmentProxyRepository : IAttachmentRepository
    {
        /// <summary>
        /// The connection used for every request; the repository keeps no other state.
        /// </summary>
        ProxyManager manager;

        public AttachmentProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        public IEnumerable<Attachment> GetAllForSession(Session session)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.GetAllForSession");
            writer.Write(session);
            var reader = manager.Send(writer);
            // ReadArray invokes the lambda for each element, which reads from the same reader the
            // send returned.
            return reader.ReadArray(() => reader.ReadAttachment());
        }

        public void RemoveAllForSession(Session session)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.RemoveAllForSession");
            writer.Write(session);
            // No reply is read; the call only sends the request.
            manager.Send(writer);
        }

        public byte[] GetContents(Attachment attachment)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.GetContents");
            writer.Write(attachment);
            var reader = manager.Send(writer);
            return reader.ReadByteArray();
        }

        public IEnumerable<Attachment> GetAll()
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.GetAll");
            var reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadAttachment());
        }

        public Attachment GetById(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.GetById");
            writer.Write(id);
            var reader = manager.Send(writer);
            return reader.ReadAttachment();
        }

        public void Add(Attachment item)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.Add");
            writer.Write(item);
            var reader = manager.Send(writer);
            // The service replies with the new record's id, which is written back onto the
            // caller's object; the other write methods ignore the reply.
            item.Id = reader.ReadInt64();
        }

        public void Update(Attachment item)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.Update");
            writer.Write(item);
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IAttachmentRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
