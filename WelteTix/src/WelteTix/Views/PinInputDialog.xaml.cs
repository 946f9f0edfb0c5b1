/*
 * Asks for the PIN that protects a recovery key file: 4 to 12 characters, entered twice when
 * requireConfirmation is set. PIN holds the entry once the dialog returns true.
 */
using System.Windows;

namespace WelteTix.Views
{
    public partial class PinInputDialog : Window
    {
        private readonly bool requireConfirmation;

        public string PIN { get; private set; }

        public PinInputDialog(string title, string prompt, bool requireConfirmation)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            this.requireConfirmation = requireConfirmation;
            ConfirmPanel.Visibility = requireConfirmation ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PinBox.Focus();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            var pin = PinBox.Password.Trim();
            if (pin.Length < 4 || pin.Length > 12)
            {
                ErrorText.Text = "The PIN must have 4 to 12 characters.";
            }
            else if (requireConfirmation && PinBox.Password != ConfirmBox.Password)
            {
                ErrorText.Text = "The PINs do not match.";
            }
            else
            {
                PIN = PinBox.Password;
                DialogResult = true;
            }
        }
    }
}
