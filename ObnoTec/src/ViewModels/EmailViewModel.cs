/*
 * Dialog that collects an email address and closes with it as the result; OK is enabled only while
 * the text passes the email format check, which is re-evaluated on each change.
 */
using ObnoTec.Framework;
using ObnoTec.Helpers;
using System.ComponentModel.DataAnnotations;

namespace ObnoTec.ViewModels
{
    public class EmailViewModel : WindowViewModel<string>
    {
        private string _email;
        [Email]
        [Required]
        public string Email
        {
            get { return _email; }
            set
            {
                if (_email != value)
                {
                    _email = value;
                    NotifyChange(() => Email);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public bool CanOK { get { return EmailAttribute.IsValidEmail(Email); } }

        public void OK()
        {
            Close(Email);
        }
    }
}
