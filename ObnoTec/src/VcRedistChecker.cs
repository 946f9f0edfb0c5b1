/*
 * Checks the Visual C++ 2015-2022 runtime that the HID interop needs, for the process's bitness:
 * the redistributable's registry entry, and whether its runtime DLL actually loads. Off Windows
 * neither is found.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace ObnoTec
{
    public class VcRedistCheckResult
    {
        public bool Installed { get; set; }
        public Version InstalledVersion { get; set; }
        public bool DllLoadable { get; set; }
        public string Reason { get; set; }
    }

    public static class VcRedistChecker
    {
        /// <summary>
        /// Only the subkey name follows the process's bitness; the hive view opened below stays the
        /// same.
        /// </summary>
        private static readonly string RuntimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + (Environment.Is64BitProcess ? "x64" : "x86");
        private const string RuntimeDll = "vcruntime140.dll";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        public static VcRedistCheckResult Check()
        {
            var result = new VcRedistCheckResult();
            try
            {
                // The 32-bit registry view is opened for both bitnesses, so a 64-bit process reads
                // the x64 subkey through that view too.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var key = baseKey.OpenSubKey(RuntimeKey))
                {
                    if (key != null && Convert.ToInt32(key.GetValue("Installed", 0)) == 1)
                    {
                        result.Installed = true;
                        // Missing Major, Minor or Bld values read as 0, so a key holding only
                        // Major yields Major.0.0.
                        result.InstalledVersion = new Version(Convert.ToInt32(key.GetValue("Major", 0)), Convert.ToInt32(key.GetValue("Minor", 0)), Convert.ToInt32(key.GetValue("Bld", 0)));
                    }
                }

                var module = LoadLibrary(RuntimeDll);
                // A zero handle means the DLL could not be found or loaded; a loaded module is
                // freed at once so the check holds no reference.
                result.DllLoadable = module != IntPtr.Zero;
                if (result.DllLoadable)
                    FreeLibrary(module);
            }
            catch (Exception e)
            {
                // Any exception ends the check early, keeping whatever flags were already set and
                // using the exception message as Reason.
                result.Reason = e.Message;
                return result;
            }

            // A missing registry entry outranks a failed DLL load; when both checks pass, Reason
            // stays null.
            if (!result.Installed)
                result.Reason = "Runtime not installed";
            else if (!result.DllLoadable)
                result.Reason = RuntimeDll + " could not be loaded";
            return result;
        }
    }
}
