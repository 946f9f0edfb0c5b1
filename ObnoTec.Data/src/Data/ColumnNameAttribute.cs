/*
 * Attaches a column name to a property; the constructor stores it in Name unchanged.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnNameAttribute : Attribute
    {
        public string Name { get; }

        public ColumnNameAttribute(string name)
        {
            Name = name;
        }
    }
}
