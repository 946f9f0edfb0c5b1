/*
 * Wraps a reflected property so callers can read its name and type and get or set its value on any
 * object; the virtual members let subclasses redirect that access.
 */
using System;
using System.Reflection;

namespace ObnoTec.Data
{
    public class FieldDescription
    {
        public PropertyInfo Property { get; set; }

        public virtual string Name => Property.Name;

        public virtual Type Type => Property.PropertyType;

        public virtual object GetValue(object obj)
        {
            return Property.GetValue(obj, null);
        }

        public virtual void SetValue(object obj, object value)
        {
            Property.SetValue(obj, value, null);
        }
    }
}
