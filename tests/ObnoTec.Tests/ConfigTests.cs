/*
 * Saves a Config to a temporary XML file, reads it back, and checks that Clone gives a copy whose
 * changes do not reach the original.
 */
using Xunit;

namespace ObnoTec.Tests;

public class ConfigTests
{
    [Fact]
    public void SavedConfigReadsBackAndClonesApart()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        var config = new Config { IsRemote = true, Path = "localhost:56432", ZmqPublisherPort = 5556, BannerDismissedDatabaseBackup = new DateTime(2024, 1, 2) };
        try
        {
            config.Save(path);
            var back = Config.FromFile(path);
            Assert.True(back.IsRemote);
            Assert.Equal("localhost:56432", back.Path);
            // Timeout was never set, so 5000 is the default value after the round trip.
            Assert.Equal(5000, back.Timeout);
            Assert.Equal(5556, back.ZmqPublisherPort);
            Assert.Equal(new DateTime(2024, 1, 2), back.BannerDismissedDatabaseBackup);

            var clone = (Config)back.Clone();
            // Changing the clone's Path leaves the original's Path unchanged.
            clone.Path = "other";
            Assert.Equal("localhost:56432", back.Path);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
