/*
 * Graph marker repository that adds per-graph listing and removal, and a list of comment strings
 * for one marker type.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGraphMarkerRepository : IRepository<GraphMarker>, IRepository
    {
        IEnumerable<string> GetCommonComments(GraphMarkerType type);
        IEnumerable<GraphMarker> GetAllForGraph(long graphId);
        void RemoveAllForGraph(long graphId);
    }
}
