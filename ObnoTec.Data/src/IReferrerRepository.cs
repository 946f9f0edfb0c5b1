using ObnoTec.Models;

namespace ObnoTec;

public interface IReferrerRepository : IRepository<Referrer>
{
   /// <summary>
   /// Has referrer has any progress reports?
   /// </summary>
   /// <param name="referrer">Referrer.</param>
   bool HasProgressReport(Referrer referrer);
}
