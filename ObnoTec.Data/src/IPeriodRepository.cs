using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec;

public interface IPeriodRepository : IRepository<Period>
{
   /// <summary>
   /// Get all periods with the name and surname of the author of each of them.
   /// </summary>
   /// <returns>Periods.</returns>
   IEnumerable<Period> GetAllWithAuthors();

   /// <summary>
   /// Test if period with the specified name exists already.
   /// </summary>
   /// <param name="name">Period's name.</param>
   /// <returns><c>true</c> if period with the specified name already exists; otherwise <c>false</c>.</returns>
   bool NameExists(string name);
}
