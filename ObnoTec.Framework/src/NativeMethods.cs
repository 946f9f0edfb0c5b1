/*
 * Declares the Win32 calls for named shared memory, used in order: create a file mapping, map a
 * view of it into this process, then unmap the view and close the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoTec
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The Unicode setting marshals lpName as a UTF-16 string for the wide-character entry
        /// point.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("Kernel32.dll")]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll")]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("Kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
