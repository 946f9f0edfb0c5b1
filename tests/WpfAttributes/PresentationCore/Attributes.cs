// Test stand-in for PresentationCore: only the attribute that WPF's build puts on ObnoTec.exe for its content files.
using System;

namespace System.Windows.Resources
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AssemblyAssociatedContentFileAttribute : Attribute
    {
        public AssemblyAssociatedContentFileAttribute(string relativeContentFilePath) { }
    }
}
