/*
 * Print preview screen: the document's pages, rendered through an in-memory XPS copy, with the
 * Print and Back buttons.
 */
using ObnoTec.Helpers;
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class PrintView : UserControl
    {
        public PrintView()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is PrintViewModel model && model.Document is PrintDocument document)
            {
                viewer.Document = document.CreateXpsDocument().GetFixedDocumentSequence();
            }
        }
    }
}
