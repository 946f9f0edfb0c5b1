/*
 * Graph indicator repository with listing and removal of all indicators for one graph id.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGraphIndicatorRepository : IRepository<GraphIndicator>, IRepository
    {
        IEnumerable<GraphIndicator> GetAllForGraph(long graphId);
        void RemoveAllForGraph(long graphId);
    }
}
