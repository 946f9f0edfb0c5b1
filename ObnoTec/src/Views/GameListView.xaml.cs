/*
 * Code-behind for the game list; each button starts its game for the patient.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class GameListView : UserControl
    {
        public GameListView()
        {
            InitializeComponent();
        }

        private void Game_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as GameListViewModel)?.StartGame((sender as Button).Tag as Game);
        }
    }
}
