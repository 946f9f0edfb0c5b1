/*
 * Extends both repository bases for attachments with per-session listing and removal, and
 * retrieval of an attachment's bytes.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IAttachmentRepository : IRepository<Attachment>, IRepository
    {
        IEnumerable<Attachment> GetAllForSession(Session session);
        void RemoveAllForSession(Session session);
        byte[] GetContents(Attachment attachment);
    }
}
