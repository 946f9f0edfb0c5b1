// Test stand-in for PresentationFramework: only ObnoTec.exe's ThemeInfo assembly attribute.
using System;

namespace System.Windows
{
    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation) { }
    }
}
