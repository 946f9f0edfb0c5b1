/*
 * A small dialog that asks for the 4 to 12 character PIN of a master key recovery file, twice when
 * a new file is made; PIN holds the accepted entry.
 */
using ObnoTec.Localization;
using System.Windows;

namespace ObnoTec.Views
{
    public partial class PinInputDialog : Window
    {
        public PinInputDialog()
        {
            InitializeComponent();
        }

        private readonly bool requireConfirmation;

        public string PIN { get; private set; }

        public PinInputDialog(string title, string message, bool requireConfirmation) : this()
        {
            Title = title;
            this.message.Text = message;
            this.requireConfirmation = requireConfirmation;
            if (!requireConfirmation)
            {
                confirmLabel.Visibility = confirm.Visibility = Visibility.Collapsed;
            }
            Loaded += (s, e) => pin.Focus();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (pin.Password.Length < 4 || pin.Password.Length > 12)
            {
                error.Text = Translate.String("PINLengthInvalid");
            }
            else if (requireConfirmation && pin.Password != confirm.Password)
            {
                error.Text = Translate.String("PINsDoNotMatch");
            }
            else
            {
                PIN = pin.Password;
                DialogResult = true;
            }
        }
    }
}
