/*
 * Presents a property of a nested object as if it sat on the outer object: the name becomes parent
 * name, underscore, child name (e.g. Channel1_Peak), and reads and writes go through the parent
 * property's current value.
 */
using System;
using System.Reflection;

namespace ObnoTec.Data
{
    public class JaggedFieldDescription : FieldDescription
    {
        public PropertyInfo Parent { get; set; }
        public override string Name => Parent.Name + "_" + base.Name;

        public override object GetValue(object obj)
        {
            // A missing parent reads as a fresh default instance, which is not stored back, unlike
            // in SetValue.
            var parentObj = Parent.GetValue(obj, null) ?? Activator.CreateInstance(Parent.PropertyType);
            return base.GetValue(parentObj);
        }

        public override void SetValue(object obj, object value)
        {
            var parentObj = Parent.GetValue(obj, null);

            if (parentObj == null)
            {
                parentObj = Activator.CreateInstance(Parent.PropertyType);
                Parent.SetValue(obj, parentObj, null);
            }

            base.SetValue(parentObj, value);
        }
    }
}
