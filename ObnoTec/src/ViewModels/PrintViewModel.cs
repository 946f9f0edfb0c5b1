/*
 * Print preview screen: shows the pages of a document, prints them through the print dialog, and
 * Back returns to the screen that opened it.
 */
using ObnoTec.Framework;
using System.Windows.Documents;

namespace ObnoTec.ViewModels
{
    public class PrintViewModel : StackableScreenViewModel
    {
        public DocumentPaginator Document { get; private set; }

        public PrintViewModel(DocumentPaginator document)
        {
            Document = document;
        }

        public void Print()
        {
            Show.PrintDialog(Document);
        }

        protected override string GetScreenName()
        {
            return "Print";
        }
    }
}
