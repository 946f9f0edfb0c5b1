/*
 * Wraps a GraphIndicator model for binding: editing Value raises change notices for both Value and
 * its formatted StringValue but saves nothing, while editing Comments writes straight back through
 * the repository. An indicator whose Id is still 0 is never written, so its edits stay in memory
 * only.
 */
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
    public class GraphIndicatorViewModel : ViewModel
    {
        private IGraphIndicatorRepository repo = Framework.Repository.Get<IGraphIndicatorRepository>();
        public GraphIndicator GraphIndicator { get; private set; }

        public double Value { get { return GraphIndicator.Value; } set { if (GraphIndicator.Value != value) { GraphIndicator.Value = value; NotifyChange(() => Value); NotifyChange(() => StringValue); } } }
        public string Comments { get { return GraphIndicator.Comments; } set { if (GraphIndicator.Comments != value) { GraphIndicator.Comments = value; NotifyChange(() => Comments); Save(); } } }
        /// <summary>
        /// Precision drops as the value grows: 3.456 shows as "3.46", 42.37 as "42.4", and 250.6 as
        /// "251".
        /// </summary>
        public string StringValue { get { if (Value < 10) return Value.ToString("0.00"); else if (Value < 100) return Value.ToString("0.0"); else return Value.ToString("0"); } }

        public GraphIndicatorViewModel(GraphIndicator graphIndicator)
        {
            this.GraphIndicator = graphIndicator;
        }

        public void Save()
        {
            if (GraphIndicator.Id != 0)
                repo.Update(GraphIndicator);
        }
    }
}
