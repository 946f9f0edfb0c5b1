/*
 * Code-behind for the template library; a double click picks the template.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class TemplateListView : Window
    {
        public TemplateListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A double click on a row does what the view model's ChooseTemplate does for the selection.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as TemplateListViewModel)?.ChooseTemplate();
        }
    }
}
