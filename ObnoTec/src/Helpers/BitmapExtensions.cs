/*
 * Converts a System.Drawing bitmap to a frozen WPF BitmapImage by encoding it as PNG into memory
 * and decoding that stream.
 */
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace ObnoTec.Helpers
{
    public static class BitmapExtensions
    {
        public static BitmapImage ToBitmapImage(this System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream immediately, which is needed because
                // the MemoryStream is disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // To avoid cross-thread access issues
                return bitmapImage;
            }
        }
    }
}
