/*
 * Base for screens, with empty lifecycle hooks and with Back and Cancel both routed to Close, plus
 * printing and saving the screen's bound view. Both output methods cast boundView to Control and
 * use GetScreenName for the print job name or the default file name.
 */
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;

namespace ObnoTec.Framework {
    public abstract class ScreenViewModel : ViewModel, IScreen {
        public virtual void Activate() { }
        public virtual void Deactivate() { }
        public virtual bool CanClose() { return true; }
        public virtual void Close() { }
        public virtual void Back() { Close(); }
        public virtual void Cancel() { Close(); }
        protected virtual string GetScreenName() {return "screen";}

        public void PrintScreen() {
            Control control = boundView as Control;
            var dialog = new PrintDialog();
            if(dialog.ShowDialog()==true) {
                // The border adds 20 units of padding on every side, so a 600×400 view becomes a
                // 640×440 border.
                var border = new Border() {
                    Padding = new Thickness(20),
                    Width = control.ActualWidth+40,
                    Height = control.ActualHeight+40,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left                 
                };
                // A border wider than tall is scaled and turned 90 degrees, so the limits apply to
                // swapped axes; for 640×440, scale = min(816/440, 1056/640) = min(1.85, 1.65) =
                // 1.65.
                if(border.Width>border.Height) {
                    var scale = System.Math.Min(816.0/border.Height, 1056.0/border.Width);
                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(new ScaleTransform(scale, scale));
                    transformGroup.Children.Add(new RotateTransform(90));
                    border.LayoutTransform = transformGroup;
                }
                else {
                    var scale = System.Math.Min(816.0/border.Width, 1056.0/border.Height);
                    border.LayoutTransform = new ScaleTransform(scale, scale);
                }
                // The view moves out of its ContentControl into the border for printing, because
                // an element can have only one parent, and goes back once the job is sent; the
                // parent must be a ContentControl for this to work.
                var parent = control.Parent as ContentControl;
                parent.Content = null;
                border.Child = control;
                var oldBackground = control.Background;
                // The white background is used only for printing; the old background is restored
                // afterwards.
                control.Background = Brushes.White;
                dialog.PrintVisual(border, GetScreenName());
                control.Background = oldBackground;
                border.Child = null;
                parent.Content = control;
            }
        }

        public void SaveScreen() {
            const string ext = ".jpg";
            // Spaces in the screen name become underscores, so a name like "Sales Report" gives
            // Sales_Report.jpg.
            string fileName = GetScreenName().Replace(' ', '_')+ext;
            string path = Show.SaveFileDialog(fileName, ext);
            if(path != null) {
                Control control = boundView as Control;
                // The view's size is truncated to whole units and passed through MathHelper.Clamp
                // with limits 100 and 4096 before the bitmap is sized; rendering at 96 DPI maps
                // one pixel to each device-independent unit.
                var width = MathHelper.Clamp((int)control.ActualWidth, 100, 4096);
                var height = MathHelper.Clamp((int)control.ActualHeight, 100, 4096);
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(control);
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // File.Create overwrites any existing file at the chosen path.
                using(var stream = System.IO.File.Create(path)) {
                    encoder.Save(stream);
                }
            }
        }
    }
}
