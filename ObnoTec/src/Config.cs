/*
 * Holds local settings and saves or loads them as an XML file with XmlSerializer. Clone makes a
 * separate copy of every public property.
 */
using System;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;

namespace ObnoTec
{
    public class Config : ICloneable
    {
        public bool IsRemote { get; set; }

        public int Timeout { get; set; }

        public string Path { get; set; }

        public bool DisableUsbSerialDevices { get; set; }

        public int ManualUpdateDismissMessageVersion { get; set; }

        public string MirrorReleaseBaseDir { get; set; }

        public bool DisableBluetoothClassic { get; set; }

        public bool DisableBluetoothLowEnergy { get; set; }

        public int? ZmqPublisherPort { get; set; }

        public DateTime? BannerDismissedDatabaseMigration { get; set; }

        public DateTime? BannerDismissedMasterKeyBackup { get; set; }

        public DateTime? BannerDismissedDatabaseBackup { get; set; }

        public Config()
        {
            // XmlSerializer runs this constructor before reading, so a file without a Timeout
            // element keeps 5000.
            Timeout = 5000;
        }

        public static Config FromFile(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            // A missing or invalid file makes this throw to the caller.
            using (var stream = File.OpenRead(path))
                return (Config)serializer.Deserialize(stream);
        }

        public void Save(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            // File.Create replaces any existing file at the path.
            using (var stream = File.Create(path))
                serializer.Serialize(stream, this);
        }

        /// <summary>
        /// Probably overkill but I didn't want to write copy constructor.
        /// </summary>
        public object Clone()
        {
            Config config = new Config();
            // Every property is a value type, a nullable or a string, so the copy shares nothing
            // that can change.
            for (int i = 0; i < GetType().GetProperties().Length; ++i)
            {
                PropertyInfo property = GetType().GetProperties()[i];
                property.SetValue(config, property.GetValue(this));
            }
            return config;
        }
    }
}
