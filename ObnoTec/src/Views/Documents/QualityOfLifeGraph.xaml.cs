/*
 * The quality of life factor of each progress report session, drawn as points over the session
 * order.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class QualityOfLifeGraph : UserControl
    {
        public QualityOfLifeGraph()
        {
            InitializeComponent();
        }

        public QualityOfLifeGraph(IEnumerable<WorkRestSession> sessions) : this()
        {
            var samples = sessions.Select((s, i) => new Sample(i + 1, s.QualityOfLifeFactor)).ToArray();
            if (samples.Length > 0)
            {
                graph.AddGraph(samples.Length + 1, 100, samples, Brushes.Black, 1, new EllipseGeometry(new Point(), 3, 3));
            }
        }
    }
}
