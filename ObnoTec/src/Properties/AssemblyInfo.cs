using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using ObnoTec;

[assembly: AssemblyTitle("ObnoTec")]
[assembly: AssemblyProduct("ObnoTec")]
[assembly: AssemblyCompany("Norvovio")]
[assembly: AssemblyDescription("EMG biofeedback and electro-stimulation")]
[assembly: AssemblyCopyright("Copyright © Norvovio")]
[assembly: AssemblyVersion("5.1.4.0")]
[assembly: AssemblyFileVersion("5.1.4.0")]
[assembly: AssemblyInformationalVersion("5.1.4")]
[assembly: AssemblyBuildMetadata("")]
// the web server (activation, updates, error reports, login recovery); points at this machine until one is set
[assembly: AssemblyUrl("http://localhost/")]
[assembly: AssemblySupportUrl("http://localhost/support/")]
// placeholder until the product's GTIN is assigned
[assembly: AssemblyGTIN("00000000000000")]
[assembly: AssemblyBrandColor(0x1E73BE)]
[assembly: AssemblyRalveTro(false)]
[assembly: AssemblyBluetooth(true)]
[assembly: AssemblyBluetoothDisableClassic(false)]
[assembly: AssemblyBluetoothDisableLE(false)]
[assembly: AssemblyEnableZmqProxy(true)]
[assembly: ComVisible(false)]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
