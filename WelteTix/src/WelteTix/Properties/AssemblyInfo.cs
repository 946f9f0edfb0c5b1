using System.Reflection;
using System.Runtime.InteropServices;
using ObnoTec;

[assembly: AssemblyTitle("WelteTix")]
[assembly: AssemblyProduct("WelteTix")]
[assembly: AssemblyCompany("Norvovio")]
[assembly: AssemblyCopyright("Copyright © Norvovio")]
[assembly: AssemblyDescription("Serves the ObnoTec database to remote ObnoTec installations.")]
[assembly: AssemblyServiceName("WelteTix")]
[assembly: AssemblyServiceDescription("Serves the ObnoTec database to remote ObnoTec installations.")]
[assembly: AssemblyVersion("5.1.4.0")]
[assembly: AssemblyFileVersion("5.1.4.0")]
[assembly: AssemblyInformationalVersion("5.1.4")]
// the update server; points at this machine until one is set
[assembly: AssemblyUrl("http://localhost/")]
[assembly: ComVisible(false)]
