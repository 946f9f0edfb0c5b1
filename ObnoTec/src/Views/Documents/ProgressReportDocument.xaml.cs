/*
 * A printable WPF flow document whose XAML content binds to a progress report given as its data
 * context.
 */
using System.Windows.Documents;
using System.Windows.Markup;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public partial class ProgressReportDocument : FlowDocument
    {
        /// <summary>
        /// Passes null, so the document is built with no data context for its bindings.
        /// </summary>
        public ProgressReportDocument() : this(null)
        {
        }

        public ProgressReportDocument(ProgressReport report)
        {
            DataContext = report;
            InitializeComponent();
        }
    }
}
