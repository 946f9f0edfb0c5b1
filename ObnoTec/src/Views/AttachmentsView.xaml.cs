/*
 * Code-behind for the session attachments window; a double click opens the chosen attachment.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class AttachmentsView : Window
    {
        public AttachmentsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A double click on a row does what the view model's ChooseAttachment does for the selection.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as AttachmentsViewModel)?.ChooseAttachment();
        }
    }
}
