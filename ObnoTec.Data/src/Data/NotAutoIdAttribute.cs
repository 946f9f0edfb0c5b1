/*
 * Parameterless property marker; it holds no data, only presence counts.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NotAutoIdAttribute : Attribute
    {
        public NotAutoIdAttribute()
        {
        }
    }
}
