/*
 * Graph repository that adds a settings update addressed by graph id.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGraphRepository : IRepository<Graph>, IRepository
    {
        void UpdateSettings(long graphId, GraphSettings settings);
    }
}
