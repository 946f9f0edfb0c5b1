/*
 * Parameterless marker attribute, allowed once on any target and not inherited.
 */
namespace ObnoTec.Common.Attributes;

[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
public sealed class ShowBluetoothIconAttribute : Attribute
{
    public ShowBluetoothIconAttribute()
    {
    }
}
