/*
 * Manages staff accounts: the constructor loads all users, selecting one copies its profile fields
 * into editable properties, and Add, Update and Delete write to the repository before mirroring
 * the change in Users. Passwords are never read back; the four credential fields are cleared on
 * every selection change and, when filled in, are hashed with PBKDF2 into PasswordPbkdf2. Logins
 * are matched trimmed and case-insensitively, the account whose login equals the default admin
 * name can't be edited or deleted here, and the user given to the constructor can't delete their
 * own account.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class UsersViewModel : WindowViewModel
	{
		IUserRepository repo = Repository.Get<IUserRepository>();

		private ObservableCollection<User> _users;
		/// <summary>
		/// The account given to the constructor; CanDelete and Delete compare ids with it, so this
		/// account is never removed from this dialog.
		/// </summary>
		private User currentUser;
		public ObservableCollection<User> Users
		{
			get => _users;
			set
			{
				if (_users != value)
				{
					_users = value;
					NotifyChange(() => Users);
				}
			}
		}

		public UsersViewModel(User currentUser)
			: base()
		{
			this.currentUser = currentUser;
			Users = new ObservableCollection<User>(repo.GetAll());
		}

		private User _selectedUser;
		public User SelectedUser
		{
			get => _selectedUser;
			set
			{
				if (_selectedUser != value)
				{
					_selectedUser = value;
					NotifyChange(() => SelectedUser);
					NotifyChange(() => CanDelete);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
					NotifyChange(() => IsSelectedUserAdmin);
					NotifyChange(() => CanEditSelectedUser);
					// The credential notifications go out before the fields are cleared below;
					// each setter then announces again only if its value actually changes.
					NotifyChange(() => Password);
					NotifyChange(() => PasswordRepeat);
					NotifyChange(() => SecretQuestion);
					NotifyChange(() => SecretAnswer);

					if (SelectedUser != null)
					{
						Login = SelectedUser.Login;
						Name = SelectedUser.Name;
						IdNumber = SelectedUser.IdNumber;
						Address = SelectedUser.Address;
						PostCode = SelectedUser.PostCode;
						Country = SelectedUser.Country;
						Phone = SelectedUser.Phone;
					}
					else
					{
						Login = null;
						Name = null;
						IdNumber = null;
						Address = null;
						PostCode = null;
						Country = null;
						Phone = null;
					}
					// Credentials are always blanked, so a selected user starts with no password
					// entered and CanUpdate ignores credentials until one is typed.
					Password = null;
					PasswordRepeat = null;
					SecretQuestion = null;
					SecretAnswer = null;
				}
			}
		}

		private string _login;
		[Required]
		public string Login
		{
			get => _login;
			set
			{
				if (_login != value)
				{
					_login = value;
					NotifyChange(() => Login);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _password;
		[ConditionalRequired(new[] { nameof(SelectedUser), nameof(Password) }, new object[] { null, null }, new[] { false, true }, ErrorMessage = "Password is required.")]
		public string Password
		{
			get => _password;
			set
			{
				// Empty input is stored as null, so a cleared box and an untouched one compare
				// equal and raise no change. Every credential setter notifies all four credential
				// fields because each one's validation attribute refers to SelectedUser and
				// Password.
				var val = String.IsNullOrEmpty(value) ? null : value;
				if (_password != val)
				{
					_password = val;
					NotifyChange(() => Password);
					NotifyChange(() => PasswordRepeat);
					NotifyChange(() => SecretQuestion);
					NotifyChange(() => SecretAnswer);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _passwordRepeat;
		[ConditionalRequired(new[] { nameof(SelectedUser), nameof(Password) }, new object[] { null, null }, new[] { false, true }, ErrorMessage = "PasswordRepeat is required.")]
		public string PasswordRepeat
		{
			get => _passwordRepeat;
			set
			{
				var val = String.IsNullOrEmpty(value) ? null : value;
				if (_passwordRepeat != val)
				{
					_passwordRepeat = val;
					NotifyChange(() => Password);
					NotifyChange(() => PasswordRepeat);
					NotifyChange(() => SecretQuestion);
					NotifyChange(() => SecretAnswer);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _secretQuestion;
		[ConditionalRequired(new[] { nameof(SelectedUser), nameof(Password) }, new object[] { null, null }, new[] { false, true }, ErrorMessage = "SecretQuestion is required.")]
		public string SecretQuestion
		{
			get => _secretQuestion;
			set
			{
				var val = String.IsNullOrEmpty(value) ? null : value;
				if (_secretQuestion != val)
				{
					_secretQuestion = val;
					NotifyChange(() => Password);
					NotifyChange(() => PasswordRepeat);
					NotifyChange(() => SecretQuestion);
					NotifyChange(() => SecretAnswer);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _secretAnswer;
		[ConditionalRequired(new[] { nameof(SelectedUser), nameof(Password) }, new object[] { null, null }, new[] { false, true }, ErrorMessage = "SecretAnswer is required.")]
		public string SecretAnswer
		{
			get => _secretAnswer;
			set
			{
				var val = String.IsNullOrEmpty(value) ? null : value;
				if (_secretAnswer != val)
				{
					_secretAnswer = val;
					NotifyChange(() => Password);
					NotifyChange(() => PasswordRepeat);
					NotifyChange(() => SecretQuestion);
					NotifyChange(() => SecretAnswer);
					NotifyChange(() => CanAdd);
				}
			}
		}

		[Required]
		public string Name
		{
			get => _name;
			set
			{
				if (_name != value)
				{
					_name = value;
					NotifyChange(() => Name);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _name;
		public string IdNumber
		{
			get => _idNumber;
			set
			{
				if (_idNumber != value)
				{
					_idNumber = value;
					NotifyChange(() => IdNumber);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _idNumber;
		public string Address
		{
			get => _address;
			set
			{
				if (_address != value)
				{
					_address = value;
					NotifyChange(() => Address);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _address;
		public string PostCode
		{
			get => _postCode;
			set
			{
				if (_postCode != value)
				{
					_postCode = value;
					NotifyChange(() => PostCode);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _postCode;
		public string Country
		{
			get => _country;
			set
			{
				if (_country != value)
				{
					_country = value;
					NotifyChange(() => Country);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _country;
		public string Phone
		{
			get => _phone;
			set
			{
				if (_phone != value)
				{
					_phone = value;
					NotifyChange(() => Phone);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _phone;

		public bool CanDelete => SelectedUser != null && SelectedUser.Id != currentUser.Id && !IsAdminUser(SelectedUser);
		public bool IsSelectedUserAdmin => SelectedUser != null && IsAdminUser(SelectedUser);
		public bool CanEditSelectedUser => SelectedUser == null || !IsAdminUser(SelectedUser);

		/// <summary>
		/// Needs a selected non-admin user, a login and a name, a login that no other user has, and
		/// at least one difference from the stored user, where any typed password counts. Example:
		/// with user Bob listed, changing another user's login to ' bob ' fails, since both trim
		/// and case-fold to the same login.
		/// </summary>
		public bool CanUpdate =>
			SelectedUser != null && !IsAdminUser(SelectedUser) &&
			!String.IsNullOrEmpty(Login) && !String.IsNullOrEmpty(Name) &&
			Users.All(u => !AreLoginsEqual(u.Login, Login) || u == SelectedUser) &&
			(SelectedUser.Login != Login || !String.IsNullOrEmpty(Password) || SelectedUser.Name != Name || SelectedUser.IdNumber != IdNumber || SelectedUser.Address != Address || SelectedUser.PostCode != PostCode || SelectedUser.Country != Country || SelectedUser.Phone != Phone);

		/// <summary>
		/// Unlike CanUpdate it does not look at the selection. It requires the login, the name and
		/// all four credentials to be non-blank, and the login to match no existing user under the
		/// same trimmed, case-insensitive rule.
		/// </summary>
		public bool CanAdd =>
			!String.IsNullOrWhiteSpace(Login) && !String.IsNullOrWhiteSpace(Password) && !String.IsNullOrWhiteSpace(PasswordRepeat) && !String.IsNullOrWhiteSpace(SecretQuestion) && !String.IsNullOrWhiteSpace(SecretAnswer) && !String.IsNullOrWhiteSpace(Name) && Users.All(u => !AreLoginsEqual(u.Login, Login));

		public void Delete()
		{
			if (SelectedUser.Id != currentUser.Id && Show.Confirmation("ConfirmDeleteUser"))
			{
				repo.Remove(SelectedUser.Id);
				Users.Remove(SelectedUser);
			}
		}

		public void Update()
		{
			var usr = SelectedUser;
			var i = Users.IndexOf(usr);

			// Credentials are replaced only when a password was typed; mismatched passwords or a
			// missing question or answer return before the user object is touched.
			if (!String.IsNullOrWhiteSpace(Password))
			{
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
			}

			// Profile fields are copied and saved only when the name is unchanged or the user
			// confirms the rename.
			if (usr.Name == Name || Show.Confirmation("ConfirmUserNameChange"))
			{
				if (!String.IsNullOrWhiteSpace(Password))
				{
					usr.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(Password, 10000, 16, 32);
					// Once the PBKDF2 hash is set, the Password field is cleared, so this user object
					// keeps only the hashed form.
					usr.Password = null;
					usr.SecretQuestion = SecretQuestion;
					usr.SecretAnswer = SecretAnswer;
				}

				usr.Login = Login;
				usr.Name = Name;
				usr.IdNumber = IdNumber;
				usr.Address = Address;
				usr.PostCode = PostCode;
				usr.Country = Country;
				usr.Phone = Phone;

				repo.Update(usr);
				Users.RemoveAt(i);
				Users.Insert(i, usr);
				SelectedUser = usr;

				// If the edited account is the signed-in one, App.User is replaced so the rest of
				// the program sees the new details.
				if (usr.Id == App.User.Id)
					App.User = usr;
			}
		}

		public void Add()
		{
			// Trimming first means the stored login and answer carry no outer spaces; the password
			// and the question are kept as typed.
			Login = Login.Trim();
			SecretAnswer = SecretAnswer.Trim();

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

			var usr = new User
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
			};
			repo.Add(usr);
			Users.Add(usr);
			// Selecting the new user copies its fields back and blanks the credential fields.
			SelectedUser = usr;
		}

		public void New()
		{
			// With nothing selected, all fields are blank and CanEditSelectedUser is true, which
			// readies the form for a new account.
			SelectedUser = null;
		}

		private static bool AreLoginsEqual(string a, string b)
		{
			// Example: ' Anna ' and 'anna' match because both are trimmed and then compared with
			// ordinal case-insensitive rules.
			return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsAdminUser(User user)
		{
			return user != null && AreLoginsEqual(user.Login, DatabaseHelper.DefaultAdminName);
		}
	}
}
