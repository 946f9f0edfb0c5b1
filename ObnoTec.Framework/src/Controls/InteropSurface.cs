/*
 * Allocates one block of shared memory for a 32-bit-per-pixel image and exposes the same bytes
 * three ways: a WPF InteropBitmap, a System.Drawing Bitmap and a raw pixel pointer. Drawing
 * through Bitmap or Pointer changes the memory that Source reads. Dispose unmaps the view and
 * closes the section, after which Pointer and both images refer to released memory.
 */
using System;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media;

namespace ObnoTec.Controls
{
    public class InteropSurface : IDisposable
    {
        public InteropBitmap Source { get; private set; }
        public unsafe uint* Pointer
        {
            get { return (uint*)map; }
        }
        public Bitmap Bitmap { get; private set; }

        public int Width { get; private set; }
        public int Height { get; private set; }

        private IntPtr map;
        private IntPtr section;

        private bool disposed;

        public InteropSurface(int width, int height)
        { 
            PixelFormat format = PixelFormats.Bgr32;
            // Each pixel takes four bytes, e.g. 100 by 50 gives 20000 bytes and a row stride of
            // 400.
            uint bytes = (uint)(width * height * format.BitsPerPixel / 8);
            section = NativeMethods.CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04u, 0, bytes, null);
            if (section == IntPtr.Zero)
            {
                throw new Exception("failed to CreateFileMapping");
            }
            map = NativeMethods.MapViewOfFile(section, 0xF001Fu, 0, 0, bytes);
            if (map == IntPtr.Zero)
            {
                throw new Exception("failed to MapViewOfFile");
            }
            unsafe
            {
                uint* buffer = (uint*)map;
                for (int i = 0, count = width * height; i < count; i++)
                {
                    // Every pixel starts with all bits set, which in a 32-bit pixel is white at
                    // full intensity.
                    buffer[i] = 0xffffffff;
                }
            }

            Width = width;
            Height = height;
            Source = Imaging.CreateBitmapSourceFromMemorySection(section, width, height, format, width * format.BitsPerPixel / 8, 0) as InteropBitmap;
            Bitmap = new Bitmap(width, height, width * format.BitsPerPixel / 8, System.Drawing.Imaging.PixelFormat.Format32bppArgb, map);
        }
        ~InteropSurface()
        {
            Dispose();
        }
        public void Dispose()
        {
            // The flag makes repeated calls, including the one from the finalizer, release the
            // handles only once.
            if(!disposed)
            {
                if (Bitmap != null)
                {
                    Bitmap.Dispose();
                }
                NativeMethods.UnmapViewOfFile(map);
                NativeMethods.CloseHandle(section);
                disposed = true;
            }
        }
    }
}
