/*
 * Disposes a SlimDX COM object unless it is null or already disposed.
 */
using SlimDX;

namespace ObnoTec.Controls
{
    public static class SlimDXExtensions
    {
        public static void Release(this ComObject com)
        {
            if (com is not null && !com.Disposed)
                com.Dispose();
        }
    }
}
