/*
 * Code-behind for the pain types editor: a list of names with Reset, Delete, Add and Close
 * buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for PainTypesView.xaml
    /// </summary>
    public partial class PainTypesView : Window
    {
        public PainTypesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A mouse press that reaches the ListBox itself deselects any item, for example a click on
        /// blank space below the entries.
        /// </summary>
        private void PainTypes_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PainTypes.SelectedItem = null;
        }
    }
}
