/*
 * Opens files compiled as WPF resources into the entry assembly through pack URIs, and turns raw
 * image bytes into frozen bitmaps.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace ObnoTec
{

    public static class ResourceHelper
    {

        public static Stream GetDefaultLogoImage()
        {
            return GetStream("Images/CompanyLogo.png");
        }

        public static Stream GetStimPatternImage()
        {
            return GetStream("Images/StimPattern.png");
        }

        public static Stream GetStream(string uriString)
        {
            var asmName = Assembly.GetEntryAssembly().GetName().Name;
            var uri = new Uri(String.Format("pack://application:,,,/{0};component/{1}", asmName, uriString));
            return System.Windows.Application.GetResourceStream(uri).Stream;
        }

        public static BitmapImage LoadImage(byte[] imageData)
        {
            // Null or empty data yields null rather than an exception.
            if (imageData == null || imageData.Length == 0) return null;
            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad decodes the whole image during EndInit, so the memory stream can be
                // disposed right after; Freeze then lets the image be used from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

    }
    
}
