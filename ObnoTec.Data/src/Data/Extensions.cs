/*
 * Reports whether a member or type carries at least one attribute of type T, asking for inherited
 * ones too.
 */
using System.Reflection;

namespace ObnoTec.Data
{
    static class Extensions
    {
        public static bool HasAttribute<T>(this ICustomAttributeProvider type)
        {
            return type.GetCustomAttributes(typeof(T), true).Length > 0;
        }
    }
}
