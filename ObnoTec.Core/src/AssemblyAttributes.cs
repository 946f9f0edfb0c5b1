/*
 * Assembly-level attributes that describe the product to FrameworkApplication and App: build
 * metadata, trade item number, web and support addresses, brand colour, the RalveTro edition, and
 * the Bluetooth and ZeroMQ proxy switches.
 */
using System;

namespace ObnoTec
{
    /// <summary>
    /// AttributeUsage leaves AllowMultiple false, so each of these attributes can appear at most
    /// once on an assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildMetadataAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructor; the private setter keeps it fixed once the attribute is
        /// built.
        /// </summary>
        public string Metadata { get; private set; }
        public AssemblyBuildMetadataAttribute(string metadata) { Metadata = metadata; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyGTINAttribute : Attribute
    {
        /// <summary>
        /// Held as a string, so leading zeros of the trade item number are kept.
        /// </summary>
        public string GTIN { get; private set; }
        public AssemblyGTINAttribute(string gtin) { GTIN = gtin; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyUrlAttribute : Attribute
    {
        /// <summary>
        /// The address is kept as given, with no check that it parses as a URI.
        /// </summary>
        public string Url { get; private set; }
        public AssemblyUrlAttribute(string url) { Url = url; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblySupportUrlAttribute : Attribute
    {
        public string Url { get; private set; }
        public AssemblySupportUrlAttribute(string url) { Url = url; }
    }

    /// <summary>
    /// The brand colour as 0xRRGGBB.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBrandColorAttribute : Attribute
    {
        /// <summary>
        /// For example 0x336699 means red 0x33, green 0x66 and blue 0x99.
        /// </summary>
        public int Color { get; private set; }
        public AssemblyBrandColorAttribute(int color) { Color = color; }
    }

    /// <summary>
    /// Named without the Attribute suffix, so it is applied by its full name, as
    /// [AssemblyRalveTro(true)]; the same holds for the two Bluetooth disable switches and the
    /// ZeroMQ proxy switch below.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyRalveTro : Attribute
    {
        public bool IsRalveTro { get; private set; }
        public AssemblyRalveTro(bool isRalveTro) { IsRalveTro = isRalveTro; }
    }

    /// <summary>
    /// With the suffix, this one may be written [AssemblyBluetooth(true)].
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBluetoothAttribute : Attribute
    {
        public bool On { get; private set; }
        public AssemblyBluetoothAttribute(bool on) { On = on; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBluetoothDisableClassic : Attribute
    {
        public bool On { get; private set; }
        public AssemblyBluetoothDisableClassic(bool on) { On = on; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBluetoothDisableLE : Attribute
    {
        public bool On { get; private set; }
        public AssemblyBluetoothDisableLE(bool on) { On = on; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyEnableZmqProxy : Attribute
    {
        public bool On { get; private set; }
        public AssemblyEnableZmqProxy(bool on) { On = on; }
    }
}
