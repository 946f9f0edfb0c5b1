/*
 * Edits a comment string in a dialog whose bool result reports Save as true and Cancel as false.
 * Comments holds whatever was typed either way, so this class does not revert a cancelled edit.
 */
using ObnoTec.Framework;

namespace ObnoTec.ViewModels
{
    public class CommentsViewModel : WindowViewModel<bool>
    {
        private string _comments;

        public string Comments
        {
            get
            {
                return _comments;
            }

            set
            {
                if (_comments != value)
                {
                    _comments = value;
                    NotifyChange(() => Comments);
                }
            }
        }

        public CommentsViewModel(string comments)
        {
            // The field is set directly, so construction raises no change notification.
            _comments = comments;
        }

        public override void Cancel()
        {
            Close(false);
        }

        public void Save()
        {
            Close(true);
        }
    }
}
