/*
 * Creates Direct3D 9 devices and probes for Direct3D support, preferring the Ex API and falling
 * back to plain Direct3D. CreateDevice fills in the caller's window source and Direct3D object
 * through ref parameters when they are null, so the caller can keep and reuse them. It also
 * returns the presentation parameters it used. Init sets IsAvailable, which reads false until Init
 * has run.
 */
using SlimDX.Direct3D9;
using System;
using System.Windows.Interop;

namespace ObnoTec.Controls
{
    using DeviceType = SlimDX.Direct3D9.DeviceType;

    public static class SlimDxDevice
    {
        public static bool IsAvailable { get; private set; }

        public static Device CreateDevice(ref HwndSource hwnd, ref Direct3D direct3D, out PresentParameters pp, int width, int height)
        {
            if (hwnd is null)
                hwnd = new HwndSource(0, 0, 0, 0, 0, "device_" + DateTime.Now.Ticks.ToString(), IntPtr.Zero);

            Capabilities deviceCaps;
            // If constructing Direct3DEx or reading its hardware caps throws, plain Direct3D is
            // used instead.
            if (direct3D is null)
            {
                // Attempt to use Direct3DEx first
                try
                {
                    direct3D = new Direct3DEx();
                    deviceCaps = direct3D.GetDeviceCaps(0, DeviceType.Hardware);
                }
                catch
                {
                    direct3D = new Direct3D();
                    deviceCaps = direct3D.GetDeviceCaps(0, DeviceType.Hardware);
                }
            }
            else
                deviceCaps = direct3D.GetDeviceCaps(0, DeviceType.Hardware);

            DeviceType deviceType = DeviceType.Hardware;
            // FpuPreserve stops Direct3D from switching the FPU to single precision, which keeps
            // double arithmetic elsewhere in the process unaffected.
            CreateFlags flags = CreateFlags.FpuPreserve;
            // Hardware vertex processing is chosen only when the adapter reports hardware
            // transform and lighting.
            if ((deviceCaps.DeviceCaps & DeviceCaps.HWTransformAndLight) == 0)
                flags |= CreateFlags.SoftwareVertexProcessing;
            else
                flags |= CreateFlags.HardwareVertexProcessing;

            pp = new PresentParameters();
            pp.SwapEffect = SwapEffect.Discard;
            pp.DeviceWindowHandle = hwnd.Handle;
            pp.Windowed = true;
            // Back buffers are at least 16 pixels wide and tall; for example, a width of 0 becomes
            // 16.
            pp.BackBufferWidth = Math.Max(16, width);
            pp.BackBufferHeight = Math.Max(16, height);
            pp.BackBufferFormat = Format.X8R8G8B8;

            // Anti-alias
            if (direct3D is Direct3DEx)
            {
                foreach (var aa in new MultisampleType[]
                { MultisampleType.FourSamples, MultisampleType.TwoSamples })
                {
                    if (direct3D.CheckDeviceMultisampleType(0, deviceType, Format.X8R8G8B8, true, aa))
                    {
                        pp.Multisample = aa;
                        break;
                    }
                }

                return new DeviceEx((Direct3DEx)direct3D,
                    0, deviceType, hwnd.Handle,
                    flags, pp);
            }
            else
            {
                return new Device(direct3D, 0, deviceType, hwnd.Handle,
                    flags, pp);
            }
        }

        /// <summary>
        /// Returns on the first API that can read hardware caps, and each probe object is disposed.
        /// If both attempts throw, IsAvailable is false.
        /// </summary>
        public static void Init()
        {
            try
            {
                try
                {
                    using (var d = new Direct3DEx())
                    {
                        var caps = d.GetDeviceCaps(0, DeviceType.Hardware);
                        IsAvailable = true;
                        return;
                    }
                }
                catch { }

                using (var d = new Direct3D())
                {
                    var caps = d.GetDeviceCaps(0, DeviceType.Hardware);
                    IsAvailable = true;
                    return;
                }
            }
            catch
            {
                IsAvailable = false;
            }
        }
    }
}
