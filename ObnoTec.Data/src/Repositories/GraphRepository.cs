/*
 * Loads graphs together with their markers and indicators, and deletes them together as well. It
 * uses the two child repositories for those rows. Settings can be updated on their own without
 * loading the graph.
 */
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GraphRepository : Repository<Graph>, IGraphRepository
    {
        /// <summary>
        /// The child repositories share the same Database instance, so their calls take part in
        /// this repository's transactions.
        /// </summary>
        private GraphMarkerRepository markers = new GraphMarkerRepository();
        private GraphIndicatorRepository indicators = new GraphIndicatorRepository();

        public override Graph GetById(long id)
        {
            var graph = db.QueryById<Graph>(id);
            // Children are loaded only when the graph exists; an unknown id returns null.
            if (graph != null)
            {
                graph.Markers = markers.GetAllForGraph(id).ToArray();
                graph.Indicators = indicators.GetAllForGraph(id).ToArray();
            }
            return graph;
        }
        public override void Remove(long id)
        {
            using (var tx = db.BeginTransaction())
            {
                // Markers and indicators are deleted before the graph, and Commit runs only after
                // all three deletes.
                markers.RemoveAllForGraph(id);
                indicators.RemoveAllForGraph(id);
                db.DeleteById<Graph>(id);
                tx.Commit();
            }
        }
        /// <summary>
        /// The update passes a placeholder graph holding only Id and Settings, and writes only the
        /// fields in Graph.SettingsFields.
        /// </summary>
        public void UpdateSettings(long graphId, GraphSettings settings) =>
            db.Update(new Graph { Id = graphId, Settings = settings }, Graph.SettingsFields);
    }
}
