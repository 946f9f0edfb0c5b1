
/*
 * Finds the serial ports of attached devices and reads the installed USB-serial driver version,
 * both from Windows sources. GetDevices asks WMI for Plug and Play entries whose DeviceID contains
 * one of three product ids. It pulls the "(COMn)" part out of each entry's Name and flags entries
 * of the third id as fallback, and a static lock keeps two searches from running at once.
 * GetDriverVersion first scans the uninstall entries for a driver package by display-name prefix.
 * Only if that finds nothing does it parse the subkey names under the vendor's registry key,
 * returning the highest version found or null.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.ExceptionServices;
using InTheHand.Net.Sockets;
using Microsoft.Win32;

namespace ObnoTec.Communication
{
    public static class ComportUtility
    {
        /// <summary>
        /// Guards only GetDevices; GetDriverVersion does not take it.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Each value is matched as "PID_" plus the value anywhere in DeviceID, because the %
        /// wildcards of LIKE allow any text around it.
        /// </summary>
        private const string DevicePID1 = @"EA60";
        private const string DevicePID2 = @"8738";
        private const string DevicePID3 = @"6001";

        public static IEnumerable<ComportDevice> GetDevices()
        {
            // GetPortNames in Windows returns only the ports with RX and TX
            // It may happen TX or RX are not paired in a device...

            // Instead we use WMI to read the hardware description, checking the PIDs of our devices (probably FTDI in VCP mode)
            string query =
                $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%PID_{DevicePID1}%' OR DeviceID LIKE '%PID_{DevicePID2}%' OR DeviceID LIKE '%PID_{DevicePID3}%'";
            var devices = new List<ComportDevice>();

            // The CP210x libraries may not be sync with the WMI Query, so we need to lock
            // to prevent double search, else collisions may appear
            lock (locker)
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject queryObj in searcher.Get())
                    {
                        string name = queryObj.GetPropertyValue("Name").ToString();
                        // True only for the third id; the ComportDevice receives this flag along
                        // with the port name.
                        bool fallback = queryObj.GetPropertyValue("DeviceID").ToString().Contains($"PID_{DevicePID3}");
                        // find the value between brackets with format vendor (coms1)
                        var match = Regex.Match(name, @"\((COM\d+)\)");
                        if (match.Success)
                        {
                            // get the value from first group [(] [COMx] [)]
                            string comport = match.Groups[1].Value;
                            devices.Add(new ComportDevice(comport, fallback));
                        }
                    }
                }
            }

            // The list is empty when no entry matches, and the caller gets it after the lock has
            // been released.
            return devices;
        }

        public static Version GetDriverVersion()
        {
            Version version;
            // Look in the Programs and Features
            Version featuresVersion = null;
            try
            {
                // On a 64-bit system the 64-bit view is opened explicitly, so a 32-bit process
                // still reads the native uninstall list rather than the redirected one.
                using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (var key = hklm_64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (RegistryKey item = key.OpenSubKey(subKeyName))
                            {
                                var name = item.GetValue("DisplayName");
                                if (name != null && name.ToString().StartsWith("Windows Driver Package - Silicon Laboratories"))
                                {
                                    var value = item.GetValue("DisplayVersion");
                                    if (value != null)
                                    {
                                        string s = value.ToString();
                                        if (Version.TryParse(s.Substring(s.IndexOf(' ') + 1), out version))
                                        {
                                            if (featuresVersion == null || featuresVersion < version)
                                                featuresVersion = version;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Any exception in the scan above is swallowed, so a failure there falls through to
            // the second search.
            if (featuresVersion != null)
                return featuresVersion;

            // Look in the registry under "Silicon Laboratories, Inc"
            string normalFolder = @"Silicon Laboratories CP210x VCP Drivers for Windows XP/2003";
            string alternativeFolder = @"Silicon Laboratories CP210x VCP Drivers for Windows XP/2003 Server/Vista/7";
            const string baseKey = @"SOFTWARE\Silicon Laboratories, Inc.";
            Version registryVersion = null;
            // Unlike the first search, this one uses the process's default registry view and has
            // no catch, so its exceptions reach the caller.
            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(baseKey))
            {
                if (regkey != null)
                {
                    using (RegistryKey vcpKey = regkey.OpenSubKey(normalFolder) ?? regkey.OpenSubKey(alternativeFolder))
                    {
                        if (vcpKey != null)
                        {
                            foreach (var item in vcpKey.GetSubKeyNames())
                            {
                                // Subkey names that are not version strings are skipped; among the
                                // rest, the highest version wins.
                                if (Version.TryParse(item, out version))
                                {
                                    if (registryVersion == null || registryVersion < version)
                                        registryVersion = version;
                                }
                            }
                        }
                    }
                }
            }
            return registryVersion;
        }
    }
}
