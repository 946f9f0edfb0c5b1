/*
 * Runs the sign-in window. OK looks the login up and checks the password against the PBKDF2 hash,
 * or against the older hash for accounts that lack one. An account on the older hash is upgraded
 * to PBKDF2 on its first successful sign-in. On success the window closes with the user as its
 * result. Failure messages go to Errors, which clears whenever Login or Password changes, and they
 * switch which recovery link is offered. The other commands recover a password through a dialog,
 * send all logins to the licensed email through a web call, and schedule a database reset that
 * completes after the application restarts.
 */
using System;
using System.IO;
using System.Linq;
using System.Printing;
using ObnoTec.Models;
using ObnoTec.Localization;
using ObnoTec.Framework;
using ObnoTec.Views.Documents;

namespace ObnoTec.ViewModels
{
    public class LoginViewModel : WindowViewModel<User>
    {
        private string _login;
        private string _password;
        private string _errors;
        private bool _isForgotPasswordVisible;
        private bool _isForgotLoginVisible;

        public string Login
        {
            get { return _login; }
            set
            {
                if (_login != value)
                {
                    _login = value;
                    // Editing either field clears the previous error message.
                    Errors = null;

                    NotifyChange(() => Login);
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    Errors = null;

                    NotifyChange(() => Password);
                }
            }
        }

        public string Errors
        {
            get { return _errors; }
            set
            {
                if (_errors != value)
                {
                    _errors = value;
                    NotifyChange(() => Errors);
                }
            }
        }

        public bool IsForgotPasswordVisible
        {
            get { return _isForgotPasswordVisible; }
            set
            {
                if (_isForgotPasswordVisible != value)
                {
                    _isForgotPasswordVisible = value;
                    NotifyChange(() => IsForgotPasswordVisible);
                }
            }
        }

        public bool IsForgotLoginVisible
        {
            get { return _isForgotLoginVisible; }
            set
            {
                if (_isForgotLoginVisible != value)
                {
                    _isForgotLoginVisible = value;
                    NotifyChange(() => IsForgotLoginVisible);
                }
            }
        }

        private IUserRepository repo = Repository.Get<IUserRepository>();

        public LoginViewModel()
        {
        }

        public void OK()
        {
            if (string.IsNullOrEmpty(Login))
            {
                Errors = Translate.String("YouMustEnterAUser");
                return;
            }

            var user = this.repo.GetByLogin(Login);
            if (user == null)
            {
                Errors = Translate.String("UsernameNotFound");
                // An unknown login offers login recovery; a wrong password below offers password
                // recovery instead.
                IsForgotLoginVisible = true;
                IsForgotPasswordVisible = false;
            }
            else
            {
                bool passwordValid = false;
                // The PBKDF2 hash wins when present; the older hash is checked only for accounts
                // without one.
                if (!string.IsNullOrEmpty(user.PasswordPbkdf2))
                {
                    passwordValid = PasswordHelper.VerifyPasswordPBKDF2(Password, user.PasswordPbkdf2);
                }
                else if (user.Password == PasswordHelper.HashPassword(Password))
                {
                    // legacy password
                    passwordValid = true;
                    // Re-hashed with PBKDF2 from the plain text just verified, and the older hash
                    // is cleared, so later sign-ins take the first branch.
                    user.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(Password);
                    user.Password = null;
                    this.repo.Update(user);
                }

                if (!passwordValid)
                {
                    Errors = Translate.String("IncorrectPassword");
                    IsForgotLoginVisible = false;
                    IsForgotPasswordVisible = true;
                }
                else
                {
                    // The plain text entered is kept on the user that Close hands back to the
                    // caller.
                    user.EnteredPassword = Password;
                    Close(user);
                }
            }
        }

        public void RecoverPassword()
        {
            var user = this.repo.GetByLogin(Login);
            if (user == null)
            {
                Errors = Translate.String("UsernameNotFound");
            }
            else
            {
                Errors = null;
                // The typed password is cleared before the recovery dialog opens.
                Password = null;

                Show.Window(new RecoverPasswordViewModel(user));
            }
        }

        public void RecoverLogins()
        {
            try
            {
                if (!File.Exists(App.LicenceFile))
                {
                    // DoNotLogException carries a message for the user and passes through the
                    // catch below unchanged.
                    throw new DoNotLogException(Translate.String("LoginsRecoveryFailed") +
                                                ": Software not activated");
                }

                var email = SecurityUtility.GetEmail(File.ReadAllText(App.LicenceFile));
                if (email == null)
                {
                    throw new DoNotLogException(Translate.String("LoginsRecoveryFailed") +
                                                ": No email provided during activation");
                }

                var logins = Repository.Get<IUserRepository>()
                                       .GetAll()
                                       .Select(u => u.Login)
                                       .ToArray();

                // Sends the licence email and every login to the service; any reply other than the
                // literal ok counts as failure.
                var result = WebHelper.HttpGet(App.Url + "RecoverLogins", new { email, logins });
                if (result != "ok")
                {
                    throw new Exception("Failed to recover logins");
                }

                Show.Notice("LoginsRecovered");
            }
            catch (DoNotLogException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Other failures, including network errors, are rewrapped with the translated
                // prefix, and the original is kept as the inner exception.
                throw new Exception(Translate.String("LoginsRecoveryFailed") + ": " + e.Message, e);
            }
        }

        public void ResetDatabase()
        {
            if (!File.Exists(App.LicenceFile))
            {
                Show.Warning("ResetDatabaseNoLicence");
                return;
            }

            string expectedSerial;
            try
            {
                // Any failure reading or parsing the licence is treated the same as having no
                // licence.
                expectedSerial = SecurityUtility.GetSerial(File.ReadAllText(App.LicenceFile));
            }
            catch
            {
                Show.Warning("ResetDatabaseNoLicence");
                return;
            }

            // first check if the serial number is corect
            string serialNumber = Show.Window(new EnterSerialViewModel());
            if (string.IsNullOrEmpty(serialNumber))
            {
                return;
            }

            // The serial must match the licence serial, ignoring case.
            if (!string.Equals(serialNumber, expectedSerial, StringComparison.OrdinalIgnoreCase))
            {
                Show.Warning("InvalidSerialNumber");
                return;
            }

            // double-check before deleting the database
            if (Show.Confirmation("ConfirmResetDatabaseFinal"))
            {
                // before restarting we need to signal that the database should be removed
                // after the restart, to release the db file (which was proving impossible otherwise)
                // Database will be named as Database-before-reset-n.db
                // where n is the first unused number
                int i = 0;
                string dbName = null;
                do
                {
                    // The counter is incremented before use, so numbering starts at 1. With -1.db
                    // and -2.db already present, the loop tries 1 and 2 and settles on 3.
                    dbName = Path.Combine(App.DataPath, "Database-before-reset-" + (++i) + ".db");
                } while (File.Exists(dbName));

                // The chosen name is written to a marker file in common app data before the
                // restart.
                File.WriteAllText(PathHelper.CommonAppData("database-reset-pending"), dbName);

                ProcessHelper.RestartApplication();
            }
        }

        public static void MigrateAllLegacyPasswords()
        {
            var repo = Repository.Get<IUserRepository>();
            var users = repo.GetAll();
            int migratedCount = 0;

            foreach (var user in users)
            {
                if (!string.IsNullOrEmpty(user.Password) && string.IsNullOrEmpty(user.PasswordPbkdf2))
                {
                    migratedCount++;
                }
            }
        }
    }
}
