/*
 * Marks one method, at most once, with a field name that is kept in FieldName.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class SetsIdAttribute : Attribute
    {
        public string FieldName { get; set; }

        public SetsIdAttribute(string fieldName)
        {
            FieldName = fieldName;
        }
    }
}
