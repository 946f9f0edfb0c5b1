/*
 * Stores users with soft deletion: a user counts as active while either password column holds a
 * non-empty hash, and Remove clears both columns instead of deleting the row. HasAny, GetAll and
 * GetByLogin see only active users, while GetById and GetAllWithDeleted see every row. Update
 * refuses a user with neither hash, so only Remove deactivates.
 */
using System;
using System.Security.Cryptography;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class UserRepository : Repository<User>, IUserRepository
    {
        /// <summary>
        /// NULLIF maps '' to NULL, so an empty string counts as no hash: password '' with
        /// password_pbkdf2 NULL is inactive.
        /// </summary>
        private const string ActivePasswordFilter = "(NULLIF(password, '') IS NOT NULL OR NULLIF(password_pbkdf2, '') IS NOT NULL)";

        public bool HasAny() =>
            db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE {ActivePasswordFilter}") > 0;
        public User GetByLogin(string login)
        {
            User user = db.QueryRow<User>($"SELECT * FROM {table} WHERE login=? AND {ActivePasswordFilter}", login);

            // If the exact match fails, every user is scanned and logins are compared trimmed and
            // case-insensitively, so " Admin " finds "admin". The first active match wins.
            if (user == null)
            {
                var users = GetAllWithDeleted();
                string normalizedLogin = login.Trim();

                foreach (var candidate in users)
                {
                    if (HasPasswordHash(candidate) &&
                        string.Equals(candidate.Login.Trim(), normalizedLogin, StringComparison.OrdinalIgnoreCase))
                    {
                        user = candidate;
                        break;
                    }
                }
            }

            return user;
        }
        public override User GetById(long id) => db.QueryById<User>(id);
        public override System.Collections.Generic.IEnumerable<User> GetAll() =>
            db.Query<User>($"SELECT * FROM {table} WHERE {ActivePasswordFilter}");
        public System.Collections.Generic.IEnumerable<User> GetAllWithDeleted() => db.QueryAll<User>();
        public override void Add(User user) => db.Insert(user);
        public override void Update(User user)
        {
            if (!HasPasswordHash(user))
            {
                throw new InvalidOperationException("User update would clear both password hashes. Use Remove for intentional deactivation.");
            }

            db.Update(user);
        }
        public override void Remove(long userId) =>
            db.Execute($"UPDATE {table} SET password=NULL, password_pbkdf2=NULL WHERE id=?", userId);

        private static bool HasPasswordHash(User user) =>
            !string.IsNullOrEmpty(user.Password) || !string.IsNullOrEmpty(user.PasswordPbkdf2);
    }
}
