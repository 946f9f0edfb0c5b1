/*
 * Parameterless property marker; it holds no data, so only its presence counts.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Property)]
    public class JaggedAttribute : Attribute
    {
        public JaggedAttribute()
        {
        }
    }
}
