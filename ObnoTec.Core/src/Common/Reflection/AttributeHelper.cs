/*
 * Looks up the attributes declared on the public enum field that matches a value, as
 * CustomAttributeData, without creating attribute instances. A filter keeps only the given
 * attribute type or its subclasses.
 */
using System.Reflection;

namespace ObnoTec.Common.Reflection;

public static class AttributeHelper
{
    public static IEnumerable<CustomAttributeData> GetAttributesFromEnumValue(object enumValue)
        => GetAttributesFromEnumValue<Attribute>(enumValue);

    public static IEnumerable<CustomAttributeData> GetAttributesFromEnumValue<TAttr>(object enumValue)
        where TAttr : Attribute
    {
        if (enumValue is null)
            throw new ArgumentNullException(nameof(enumValue));

        var type = enumValue.GetType();

        if (!type.IsEnum)
            throw new ArgumentException("Value type is not an enum.", nameof(enumValue));

        // Finds the field by the value's name. A combined flags value or an undefined number
        // formats as "A, B" or "3", so no field matches and the result is empty.
        var field = type.GetField(enumValue.ToString()!, BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly);

        if (field is not null && field.IsLiteral)
        {
            var data = field.GetCustomAttributesData();

            return data.Where(x => x.Constructor.DeclaringType.IsSubclassOf(typeof(TAttr)) || x.Constructor.DeclaringType == typeof(TAttr)).ToList();
        }

        return Enumerable.Empty<CustomAttributeData>();
    }
}
