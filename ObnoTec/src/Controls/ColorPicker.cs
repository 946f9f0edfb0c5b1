/*
 * A button filled with its Color; a click opens the system colour dialog to change it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Keeps Color as a two-way-bindable dependency property whose change callback repaints
    /// Background with a new solid brush. The constructor paints the default black itself, since
    /// the callback does not fire for a default value. A click opens the Windows Forms colour
    /// dialog seeded with the current colour and stores the result only on OK.
    /// </summary>
    public class ColorPicker : Button
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((ColorPicker)d).Background = new SolidColorBrush((Color)e.NewValue)));

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public ColorPicker()
        {
            Background = new SolidColorBrush(Color);
            MinWidth = 40;
            MinHeight = 20;
        }

        protected override void OnClick()
        {
            base.OnClick();
            var c = Color;
            using (var dialog = new Forms.ColorDialog { Color = System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B), FullOpen = true })
            {
                // Alpha is forced to 255, so a picked colour is always opaque.
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                    Color = Color.FromArgb(255, dialog.Color.R, dialog.Color.G, dialog.Color.B);
            }
        }
    }
}
