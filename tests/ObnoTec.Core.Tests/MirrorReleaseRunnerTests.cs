/*
 * Checks how MirrorReleaseRunner maps a device id of the form name_vX.Y.Z-HEX to the relative path
 * of a release executable, and which ids it refuses. Starting a release must fail when the id,
 * folder, file or port is unusable.
 */
using ObnoTec.MirrorReleaseRunnerLib;
using Xunit;

namespace ObnoTec.Core.Tests;

public class MirrorReleaseRunnerTests
{
    /// <summary>
    /// The version picks the folder and the device name picks the executable. Myo2ProUs also adds a
    /// _US suffix to the folder.
    /// </summary>
    [Theory]
    [InlineData("MyoPlus4Pro_v1.8.24-ABCD", @"1.8.24\mirror_myo_4_zmq.exe")]
    [InlineData("Myo2ProUs_v2.0.1-0F9A", @"2.0.1_US\mirror_myo_2_us_zmq.exe")]
    [InlineData("MyoPro_v1.8.0-1234", @"1.8.0\mirror_myo_1_zmq.exe")]
    public void MapsDeviceIdToRelease(string id, string path)
    {
        Assert.True(MirrorReleaseRunner.IsMirrorSupportedForDevice(id));
        Assert.Equal(path, MirrorReleaseRunner.GetMirrorReleaseRelativePath(id));
    }

    /// <summary>
    /// Refused ids: null, no version, version 1.7.9 (while 1.8.0 passes), lowercase hex, an extra
    /// underscore in the name, and an unsupported name.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("MyoPlus4Pro")]
    [InlineData("MyoPlus4Pro_v1.7.9-ABCD")]
    [InlineData("MyoPlus4Pro_v1.8.24-abcd")]
    [InlineData("My_oPlus4Pro_v1.8.24-ABCD")]
    [InlineData("Simplex_v1.8.24-ABCD")]
    public void RefusesBadOrOldIds(string id)
    {
        Assert.False(MirrorReleaseRunner.IsMirrorSupportedForDevice(id));
    }

    [Fact]
    public void StartRefusesMissingFolderOrFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Assert.Throws matches the exact type, so these three cases expect a plain Exception.
        // They cover an unsupported id, a missing folder and a folder without the executable.
        Assert.Throws<Exception>(() => MirrorReleaseRunner.StartMirrorRelease(dir, "Simplex_v1.8.24-ABCD"));
        Assert.Throws<Exception>(() => MirrorReleaseRunner.StartMirrorRelease(Path.Combine(dir, "none"), "MyoPro_v1.8.0-1234"));
        Assert.Throws<Exception>(() => MirrorReleaseRunner.StartMirrorRelease(dir, "MyoPro_v1.8.0-1234"));
        // 70000 is above 65535, the highest TCP port.
        Assert.Throws<ArgumentOutOfRangeException>(() => MirrorReleaseRunner.StartMirrorRelease(dir, "MyoPro_v1.8.0-1234", port: 70000));
    }
}
