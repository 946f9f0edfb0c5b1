/*
 * Dialog that lists a session's attached files and lets the user add, open and delete them. The
 * ObservableCollection drives the list, and session.Attachments is rebuilt as a new array after
 * each change so that both stay in step. Adding writes to the repository only when the session has
 * a nonzero Id. Deleting always calls the repository.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// Shows a list of file attachments assigned to the specified session.
    ///
    /// It's backed by an ObservableCollection to keep the order of the attachments consistent
    /// when opening the <see cref="Session.Attachments"/> enumerable.
    /// </summary>
    public class AttachmentsViewModel : WindowViewModel
    {
        private Session session;
        private IAttachmentRepository repo = Repository.Get<IAttachmentRepository>();

        public ObservableCollection<Attachment> Attachments { get; private set; }
        public Attachment SelectedAttachment { get; set; }

        public AttachmentsViewModel(Session session)
        {
            this.session = session;

            // A null list is replaced by an empty array so that the later Concat and Where calls
            // have a sequence to work on.
            if (session.Attachments == null)
            {
                session.Attachments = new Attachment[] { };
            }

            this.Attachments = new ObservableCollection<Attachment>(session.Attachments);
        }

        /// <summary>
        /// Retrieves file contents and details from a system file dialog
        /// and adds a new <see cref="Attachment"/> for the current <see cref="Session"/>.
        /// </summary>
        /// <remarks>
        /// If the <see cref="Session"/> was already saved then the attachment is persisted too.
        /// </remarks>
        public void Add()
        {
            var path = Show.OpenFileDialog();

            if (path != null)
            {
                // The whole file is read into memory. For an unsaved session SessionId is 0, and
                // the attachment is kept only in memory here.
                var a = new Attachment
                {
                    Name = Path.GetFileName(path),
                    SessionId = session.Id,
                    SessionType = Database.GetSessionType(session),
                    Contents = File.ReadAllBytes(path)
                };

                if (session.Id != 0)
                {
                    repo.Add(a);
                }

                Attachments.Add(a);
                // The array is replaced rather than changed in place, so the session receives a
                // new array holding the old items plus this one.
                session.Attachments = session.Attachments.Concat(new Attachment[] { a }).ToArray();
            }
        }

        public void Open(Attachment attachment)
        {
            // Contents are fetched from the repository, not from the Attachment object. The file
            // is written to the temp folder under its own name, overwriting any file with that
            // name.
            byte[] contents = repo.GetContents(attachment);
            string copiedFile = Path.Combine(FrameworkApplication.TempPath, attachment.Name);

            // Null or empty contents do nothing and give no message.
            if (contents != null && contents.Length > 0)
            {
                File.WriteAllBytes(copiedFile, contents);
                ProcessHelper.OpenFile(copiedFile);
            }
        }

        public void Delete(Attachment attachment)
        {
            if (Show.Confirmation("ConfirmDeleteAttachment"))
            {
                repo.Remove(attachment.Id);
                Attachments.Remove(attachment);
                // Removal is by reference, so only this exact instance is dropped from the
                // session.
                session.Attachments = session.Attachments.Where(a => a != attachment).ToArray();
            }
        }

        public void ChooseAttachment()
        {
            Open(SelectedAttachment);
        }
    }
}
