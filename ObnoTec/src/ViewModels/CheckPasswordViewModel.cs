/*
 * Dialog that asks for the given user's password and returns true when it matches the stored
 * credential. A mismatch keeps the window open and shows a localized error. Next chooses how to
 * verify from what the user record holds: the PBKDF2 value when it is non-empty, otherwise
 * equality with PasswordHelper.HashPassword applied to the attempt.
 */
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using System;

namespace ObnoTec.ViewModels
{
    // CheckPasswordViewModel implements the process of checking the
    // user's password.

    public class CheckPasswordViewModel : WindowViewModel<bool>
    {
        private User user;
        private string _password;
        private string _errors;

        /// <summary>
        /// The login name of the user whose password is checked.
        /// </summary>
        public string Login
        {
            get
            {
                // Read directly from the user given to the constructor. There is no setter because
                // the login is fixed for this dialog.
                return user.Login;
            }
        }

        /// <summary>
        /// The current User's password attempt to be checked.
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    NotifyChange(() => Password);
                }
            }
        }

        /// <summary>
        /// Error message to display if the password attempt is incorrect.
        /// </summary>
        public string Errors
        {
            get
            {
                return _errors;
            }
            set
            {
                if (_errors != value)
                {
                    _errors = value;
                    NotifyChange(() => Errors);
                }
            }
        }

        /// <summary>
        /// Constructs a new <see cref="CheckPasswordViewModel"/> with the
        /// specified User loaded.  The user's stored password is compared
        /// with the password attempt entered in the UI.
        /// </summary>
        /// <param name="currentUser">The User whose password is checked.</param>
        public CheckPasswordViewModel(User currentUser)
        {
            user = currentUser;
        }

        /// <summary>
        /// Verifies the current password attempt against the loaded
        /// User's stored password.  If they match, the window is
        /// closed and the result is returned as true.  Otherwise, an
        /// error is shown in the UI.
        /// </summary>
        public void Next()
        {
            bool passwordsMatch = false;

            // When a PBKDF2 value exists, the Password field is never consulted, even if the
            // PBKDF2 check fails.
            if (! String.IsNullOrEmpty(user.PasswordPbkdf2))
            {
                passwordsMatch = PasswordHelper.VerifyPasswordPBKDF2(Password, user.PasswordPbkdf2);
            }
            else if (user.Password == PasswordHelper.HashPassword(Password))
            {
                passwordsMatch = true;
            }

            // A failed attempt sets no result and leaves the window open for another try.
            if (!passwordsMatch)
            {
                Errors = Translate.String("IncorrectPassword");
            }
            else
            {
                Close(true);
            }
        }
    }
}
