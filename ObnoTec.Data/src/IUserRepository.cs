using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec;

public interface IUserRepository : IRepository<User>
{
   /// <summary>
   /// Test if repository contains any users.
   /// </summary>
   /// <returns><c>true</c> if repository contains any user; otherwise <c>false</c>.</returns>
   bool HasAny();

   /// <summary>
   /// Get user with the specified login.
   /// </summary>
   /// <param name="login">Login.</param>
   /// <returns>User.</returns>
   User GetByLogin(string login);

   /// <summary>
   /// Get all users, including deleted ones.
   /// <para>Ordered by name, then soft deleted.</para>
   /// </summary>
   /// <returns>Users.</returns>
   IEnumerable<User> GetAllWithDeleted();
}
