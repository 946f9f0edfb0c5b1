/*
 * Collects a new user account in a dialog and stores it through the user repository, returning
 * Added or Cancelled. Every property change re-raises CanOK, which follows the validation state
 * from the Required attributes. On OK the passwords must match and a secret question and answer
 * must be given. When the new login is not the default admin name, a default admin account is
 * added first, then the new user.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// Dialog result: Cancelled on Cancel, Added after OK has stored the user.
    /// </summary>
    public enum AddUserResult
    {
        Cancelled,
        Added
    }

    public class AddUserViewModel : WindowViewModel<AddUserResult>
    {
        private string _login, _password, _passwordRepeat, _secretQuestion, _secretAnswer;
        private string _name, _idNumber, _address, _postCode, _country, _phone;
        /// <summary>
        /// Taken once when the view model is created and used for every insert in OK.
        /// </summary>
        IUserRepository repo = Repository.Get<IUserRepository>();

        [Required]
        public string Login
        {
            get { return _login; }
            set
            {
                if (_login != value)
                {
                    _login = value;
                    NotifyChange(() => Login);
                    NotifyChange(() => CanOK);
                }
            }
        }

        [Required]
        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    NotifyChange(() => Password);
                    NotifyChange(() => CanOK);
                }
            }
        }

        [Required]
        public string PasswordRepeat
        {
            get { return _passwordRepeat; }
            set
            {
                if (_passwordRepeat != value)
                {
                    _passwordRepeat = value;
                    NotifyChange(() => PasswordRepeat);
                    NotifyChange(() => CanOK);
                }
            }
        }

        [Required]
        public string SecretQuestion
        {
            get { return _secretQuestion; }
            set
            {
                if (_secretQuestion != value)
                {
                    _secretQuestion = value;
                    NotifyChange(() => SecretQuestion);
                    NotifyChange(() => CanOK);
                }
            }
        }

        [Required]
        public string SecretAnswer
        {
            get { return _secretAnswer; }
            set
            {
                if (_secretAnswer != value)
                {
                    _secretAnswer = value;
                    NotifyChange(() => SecretAnswer);
                    NotifyChange(() => CanOK);
                }
            }
        }

        [Required]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyChange(() => Name);
                    NotifyChange(() => CanOK);
                }
            }
        }

        /// <summary>
        /// IdNumber and the fields after it are optional but still re-raise CanOK, so the button
        /// state is refreshed on any edit.
        /// </summary>
        public string IdNumber
        {
            get { return _idNumber; }
            set
            {
                if (_idNumber != value)
                {
                    _idNumber = value;
                    NotifyChange(() => IdNumber);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public string Address
        {
            get { return _address; }
            set
            {
                if (_address != value)
                {
                    _address = value;
                    NotifyChange(() => Address);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public string PostCode
        {
            get { return _postCode; }
            set
            {
                if (_postCode != value)
                {
                    _postCode = value;
                    NotifyChange(() => PostCode);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public string Country
        {
            get { return _country; }
            set
            {
                if (_country != value)
                {
                    _country = value;
                    NotifyChange(() => Country);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public string Phone
        {
            get { return _phone; }
            set
            {
                if (_phone != value)
                {
                    _phone = value;
                    NotifyChange(() => Phone);
                    NotifyChange(() => CanOK);
                }
            }
        }

        public bool CanOK
        {
            // Follows IsValid; the properties marked Required here are Login, both passwords, the
            // secret question and answer, and Name.
            get { return IsValid; }
        }

        public override void Cancel()
        {
            Close(AddUserResult.Cancelled);
        }

        public void OK()
        {
            // Ordinal comparison, so passwords differing only by case are rejected; nothing is
            // stored when this or the next check fails.
            if (Password != PasswordRepeat)
            {
                Show.Warning("PasswordsDoNotMatch");
                return;
            }
            if (String.IsNullOrWhiteSpace(SecretQuestion) || String.IsNullOrWhiteSpace(SecretAnswer))
            {
                Show.Warning("SecretQuestionIsMissing");
                return;
            }
            // Runs whenever the login differs from the default admin name; the admin account gets
            // the configured default password, its login as display name, IdNumber "0" and no
            // secret question.
            if (Login != DatabaseHelper.DefaultAdminName)
            {
                string defaultAdminPassword = SecureConfigurationManager.DefaultAdminPassword;
                repo.Add(new User
                {
                    Login = DatabaseHelper.DefaultAdminName,
                    PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(defaultAdminPassword, 10000, 16, 32),
                    Name = DatabaseHelper.DefaultAdminName,
                    IdNumber = "0"
                });
                App.Log("Admin user created with password derived from Master Key");
            }
            // Hashed with the same call and parameters as the admin password; only the hash is set
            // on the user, never the plain text.
            repo.Add(new User
            {
                Login = Login,
                PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(Password, 10000, 16, 32),
                SecretQuestion = SecretQuestion,
                SecretAnswer = SecretAnswer,
                Name = Name,
                IdNumber = IdNumber,
                Address = Address,
                PostCode = PostCode,
                Country = Country,
                Phone = Phone
            });
            // Reached only after both repository inserts have returned.
            Close(AddUserResult.Added);
        }
    }
}
