/*
 * The graph view for a session that has no graph: the plain GraphView over an empty graph.
 */
namespace ObnoTec.Views
{
    public class EmptyGraphView : GraphView
    {
    }
}
