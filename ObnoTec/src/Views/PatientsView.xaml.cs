/*
 * Sends session grid edits to the PatientsViewModel in DataContext. The checkbox and comment
 * bindings update only when told to, so each handler pushes the change itself. Switching tabs
 * clears both grids' selections.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ObnoTec.Models;
using ObnoTec.ViewModels;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for PatientsView.xaml
    /// </summary>
    public partial class PatientsView : UserControl
    {
        #region ViewModel Property Bridge
        /// <summary>
        /// This is null if DataContext is unset or of another type.
        /// </summary>
        private PatientsViewModel Model
        {
            get { return this.DataContext as PatientsViewModel; }
        }
        #endregion ViewModel Property Bridge


        public PatientsView()
        {
            InitializeComponent();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            // IsChecked uses UpdateSourceTrigger=Explicit, so IsSelected changes only here, before
            // the model is told; Unchecked shares this handler.
            var expression = BindingOperations.GetBindingExpressionBase(checkbox, CheckBox.IsCheckedProperty);
            expression.UpdateSource();

            Model.SelectedSessionsChanged(checkbox.Tag as SessionViewModel);
        }

        private void Button_Click_Attachments(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the session row that holds it.
            Model.ViewAttachments((sender as Button).DataContext as SessionViewModel);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from the inner DataGrids, so only a real tab switch
            // clears their selections.
            if (e.OriginalSource == tabControl)
            {
                Sessions.UnselectAll();
                GameSessions.UnselectAll();
            }
        }

        private void Sessions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Model.ChooseSession();
        }

        private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void TextBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Pushes every keystroke to Notes, because the binding's trigger is Explicit.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
    }
}
