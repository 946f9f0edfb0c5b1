/*
 * Code-behind for an in-app game: shows the game surface and passes the pointer to the view model
 * as fractions of the surface.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class GameView : UserControl
    {
        public GameView()
        {
            InitializeComponent();
        }

        private GameViewModel Model => DataContext as GameViewModel;

        private Point Position(MouseEventArgs e)
        {
            var p = e.GetPosition(surface);
            return new Point(p.X / surface.ActualWidth, p.Y / surface.ActualHeight);
        }

        private void Surface_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var p = Position(e);
            Model?.MouseDown(p.X, p.Y);
        }

        private void Surface_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var p = Position(e);
            Model?.MouseUp(p.X, p.Y);
        }

        private void Surface_MouseMove(object sender, MouseEventArgs e)
        {
            var p = Position(e);
            Model?.MouseMove(p.X, p.Y);
        }
    }
}
