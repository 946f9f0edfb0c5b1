/*
 * Lists, deletes and reads the contents of the attachments that belong to one session, matching
 * both the session id and the session type.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class AttachmentRepository : Repository<Attachment>, IAttachmentRepository
    {
        /// <summary>
        /// The list query leaves out the contents column, so attachment data is loaded only through
        /// GetContents.
        /// </summary>
        public IEnumerable<Attachment> GetAllForSession(Session session) =>
            db.Query<Attachment>($"SELECT id, sessionid, sessiontype, name FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        public void RemoveAllForSession(Session session) =>
            db.Execute($"DELETE FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        public byte[] GetContents(Attachment attachment) =>
            db.QueryValue<byte[]>($"SELECT contents FROM {table} WHERE id=?", attachment.Id);
    }
}
