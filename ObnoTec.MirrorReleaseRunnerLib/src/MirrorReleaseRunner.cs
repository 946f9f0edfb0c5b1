using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObnoTec.MirrorReleaseRunnerLib
{
    public static class MirrorReleaseRunner
    {
        /// <summary>
        /// Given a bluetooth device ID maps it to a Mirror Release and
        /// returns the associated Mirror Release path.
        /// </summary>
        /// <param name="deviceId">Bluetooth device ID</param>
        private static string MapBluetoothDeviceIdToMirrorRelease(string deviceId)
        {
            // Given:  MyoPlus4Pro_v1.8.24-ABCD
            // Remove: v1.8.24-ABCD
            // Map:    MyoPlus4Pro_v1.8.24-ABCD -> mirror_myo_4_zmq
            if (String.IsNullOrEmpty(deviceId)) { return null; }
            var deviceIdPieces = deviceId.Split('_');
            if (deviceIdPieces.Length != 2) { return null; }
            // E.g. MyoPlus4Pro
            string deviceType = deviceIdPieces[0];
            // E.g. v1.8.24-ABCD
            string version = deviceIdPieces[1];
            if (String.IsNullOrEmpty(version)) { return null; }
            var versionMatch = Regex.Match(version, @"^v(\d+\.\d+\.\d+)-[A-F0-9]{4}$");
            if (!versionMatch.Success) { return null; }
            version = versionMatch.Groups[1].Value;
            var versionPieces = version.Split('.');
            if (versionPieces.Length != 3) { return null; }
            // Minimum supported version is v1.8.0
            int major = Int32.Parse(versionPieces[0]);
            int minor = Int32.Parse(versionPieces[1]);
            int patch = Int32.Parse(versionPieces[2]);
            if (major < 1)
            {
                return null;
            }
            else if ((major == 1) && (minor < 8))
            {
                return null;
            }
            string zmqMirrorReleaseName = "";
            // Determine the Mirror Release name and the build suffix
            string buildSuffix = "";
            switch (deviceType)
            {
                case "MyoPro":
                case "MyoPlus1Pro":
                    zmqMirrorReleaseName = "mirror_myo_1_zmq";
                    break;
                case "MyoPlus4Pro":
                case "Myo4Pro":
                    zmqMirrorReleaseName = "mirror_myo_4_zmq";
                    break;
                case "MyoPlus2Pro":
                case "Myo2Pro":
                    zmqMirrorReleaseName = "mirror_myo_2_zmq";
                    break;
                case "MyoProUs":
                    zmqMirrorReleaseName = "mirror_myo_1_us_zmq";
                    buildSuffix = "_US";
                    break;
                case "Myo4ProUs":
                    zmqMirrorReleaseName = "mirror_myo_4_us_zmq";
                    buildSuffix = "_US";
                    break;
                case "Myo2ProUs":
                    zmqMirrorReleaseName = "mirror_myo_2_us_zmq";
                    buildSuffix = "_US";
                    break;
                default:
                    return null;
            }
            return string.Format(@"{0}.{1}.{2}{3}\{4}.exe", major, minor, patch, buildSuffix, zmqMirrorReleaseName);
        }

        /// <summary>
        /// Given a bluetooth device ID, returns if a Mirror Release is supported.
        /// The bluetooth device ID can be obtained using:
        ///     IsBluetoothDeviceInProcess,
        ///     IsBluetoothDeviceRunning,
        ///     BluetoothDeviceGetBleDeviceId.
        /// </summary>
        /// <param name="deviceId">Bluetooth device ID</param>
        public static bool IsMirrorSupportedForDevice(string deviceId)
        {
            return MapBluetoothDeviceIdToMirrorRelease(deviceId) != null;
        }

        /// <summary>
        /// Given a bluetooth device ID returns the supported Mirror Release path
        /// relative to the ReleaseRunner.
        /// </summary>
        /// <param name="deviceId">Bluetooth device ID</param>
        public static string GetMirrorReleaseRelativePath(string deviceId)
        {
            return MapBluetoothDeviceIdToMirrorRelease(deviceId);
        }

        /// <summary>
        /// Given a Mirror Release Path relative to the parameter baseDir and a bluetooth
        /// device ID, starts a new Mirror Release instance. It's the responsibility
        /// of the Agent codebase to provide the correct values to this interface.
        /// 
        /// ip and port default to 127.0.0.1:2500.
        /// </summary>
        /// <param name="baseDir">Absolute path to the parent directory of all Mirror Releases</param>
        /// <param name="deviceId">The device ID returned from the xamarin application e.g. MyoPlus4Pro_v1.8.24-ABCD</param>
        /// <param name="ip">The ip to send the packets to - default to 127.0.0.1</param>
        /// <param name="port">The port to send the packets to - default to 2500</param>
        /// <returns>The process ID of the new process - throws exception on failure to start the process</returns>
        public static int StartMirrorRelease(string baseDir, string deviceId, string ip = "127.0.0.1", int port = 2500)
        {
            if (baseDir == null) { throw new ArgumentNullException("baseDir"); }
            if (deviceId == null) { throw new ArgumentNullException("deviceId"); }
            if (ip == null) { throw new ArgumentNullException("ip"); }
            if ((port < 0) || (port > 65535)) { throw new ArgumentOutOfRangeException("port"); }
            // Validate path
            string mirrorReleaseRelativePath = MapBluetoothDeviceIdToMirrorRelease(deviceId);
            if (String.IsNullOrEmpty(mirrorReleaseRelativePath)) { throw new Exception($"Device {deviceId} is not supported."); }
            if (!Directory.Exists(baseDir)) { throw new Exception($"Directory {baseDir} does not exist."); }
            var fileName = Path.GetFullPath(Path.Combine(baseDir, mirrorReleaseRelativePath));
            var workingDir = Path.GetDirectoryName(fileName);
            // Validate file exists at path
            if (!File.Exists(fileName)) { throw new Exception($"File {fileName} does not exist."); }
            using (Process process = new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = string.Format("--zmq-target {0} --zmq-port {1}", QuoteArgument(ip), port),
                    UseShellExecute = false,
                    WorkingDirectory = workingDir,
                    LoadUserProfile = false
                }
            })
            {
                process.Start();
                return process.Id;
            }
        }

        private static string QuoteArgument(string value)
        {
            var escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
