/*
 * Lists and deletes a graph's markers, and suggests marker comments that have been used before.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GraphMarkerRepository : Repository<GraphMarker>, IGraphMarkerRepository
    {
        /// <summary>
        /// NULLIF filters out both NULL and empty comments. Each distinct comment of the given
        /// marker type appears once, with the most used first.
        /// </summary>
        public IEnumerable<string> GetCommonComments(GraphMarkerType type) =>
            db.QueryColumn<string>($"SELECT comments FROM {table} WHERE type=? AND NULLIF(comments, '') IS NOT NULL GROUP BY comments ORDER BY COUNT(*) DESC", type).ToList();
        public IEnumerable<GraphMarker> GetAllForGraph(long graphId) =>
            db.Query<GraphMarker>($"SELECT * FROM {table} WHERE graphid=?", graphId);
        public void RemoveAllForGraph(long graphId) =>
            db.Execute($"DELETE FROM {table} WHERE graphid=?", graphId);
    }
}
