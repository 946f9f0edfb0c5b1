/*
 * WelteTix's local settings, saved and loaded as an XML file with XmlSerializer, in the same way
 * as ObnoTec's Config. The window writes it on exit; the service reads it on start.
 */
using System.IO;
using System.Xml.Serialization;

namespace WelteTix
{
    public class Config
    {
        public string Language { get; set; }

        public int PortNumber { get; set; }

        public bool DisableAutoStart { get; set; }

        public Config()
        {
            PortNumber = Program.DefaultPortNumber;
        }

        public static Config FromFile(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            using (var stream = File.OpenRead(path))
                return (Config)serializer.Deserialize(stream);
        }

        public void Save(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Config));
            using (var stream = File.Create(path))
                serializer.Serialize(stream, this);
        }
    }
}
