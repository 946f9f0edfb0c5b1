/*
 * Lists and deletes the indicators attached to one graph, selected by graph id.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GraphIndicatorRepository : Repository<GraphIndicator>, IGraphIndicatorRepository
    {
        public IEnumerable<GraphIndicator> GetAllForGraph(long graphId) =>
            db.Query<GraphIndicator>($"SELECT * FROM {table} WHERE graphid=?", graphId);
        /// <summary>
        /// GraphRepository.Remove calls this inside its own transaction before deleting the graph.
        /// </summary>
        public void RemoveAllForGraph(long graphId) =>
            db.Execute($"DELETE FROM {table} WHERE graphid=?", graphId);
    }
}
