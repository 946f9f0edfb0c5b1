/*
 * Accepts only strings made of three groups of four ASCII letters or digits joined by hyphens,
 * e.g. "AB12-cd34-EF56"; null and non-string values fail.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace ObnoTec.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SerialNumberAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            if (value is not string serialNumber)
                return false;

            return Regex.IsMatch(serialNumber, "^[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4}$");
        }
    }
}
