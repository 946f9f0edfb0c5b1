/*
 * Resets a user's password after the secret-question check. The window shows the login and
 * question and enables OK once both password fields hold non-whitespace text. OK then checks the
 * answer before the match of the two passwords, and only after both pass does it store a new hash
 * and close.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System.ComponentModel.DataAnnotations;

namespace ObnoTec.ViewModels
{
    public class RecoverPasswordViewModel : WindowViewModel
    {
        private IUserRepository repo = Repository.Get<IUserRepository>();
        private User user;
        private string _answer;
        private string _newPassword;
        private string _repeatNewPassword;

        /// <summary>
        /// Both read the user passed to the constructor, which must not be null.
        /// </summary>
        public string Login { get { return user.Login; } }
        public string Question { get { return user.SecretQuestion; } }

        public string Answer { get { return _answer; } set { if (_answer != value) { _answer = value; NotifyChange(() => Answer); NotifyChange(() => CanOK); } } }

        [Required]
        public string NewPassword { get { return _newPassword; } set { if (_newPassword != value) { _newPassword = value; NotifyChange(() => NewPassword); NotifyChange(() => CanOK); } } }
        [Required]
        public string RepeatNewPassword { get { return _repeatNewPassword; } set { if (_repeatNewPassword != value) { _repeatNewPassword = value; NotifyChange(() => RepeatNewPassword); NotifyChange(() => CanOK); } } }
        public bool CanOK => !string.IsNullOrWhiteSpace(NewPassword) && !string.IsNullOrWhiteSpace(RepeatNewPassword);

        public RecoverPasswordViewModel(User user)
        {
            this.user = user;
        }

        public void OK()
        {
            // Both sides are trimmed and lowercased, so an answer typed as " Rex " matches a
            // stored "rex".
            var secretAnswer = (user.SecretAnswer ?? "").Trim().ToLower();
            var answer = (Answer ?? "").Trim().ToLower();

            if (answer != secretAnswer)
            {
                Show.Warning("WrongSecretAnswer");
                return;
            }

            if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword != RepeatNewPassword)
            {
                Show.Warning("PasswordsDoNotMatch");
                return;
            }

            // Stores a PBKDF2 hash made with the arguments 10000, 16 and 32, and clears the older
            // Password field so that only the new hash stays on the user when Update writes it.
            user.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(NewPassword, 10000, 16, 32);
            user.Password = null;
            repo.Update(user);
            Show.Notice("PasswordChanged");
            Close();
        }
    }
}
