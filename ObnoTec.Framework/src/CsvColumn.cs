/*
 * Describes one output column: a header name and a way to fetch cell text from an object. The text
 * comes either from a dotted chain of public properties read by reflection or from a supplied
 * delegate. The fetched value can be translated, formatted and given a unit suffix before it is
 * trimmed to a string, and HasProperty checks the same chain against declared property types.
 */
using System;
using System.Linq;
using System.Reflection;

using ObnoTec.Localization;

namespace ObnoTec
{
    public class CsvColumn
    {

        private string name;
        private string format;
        private string units;
        private string[] path;
        private bool translate;
        private Func<object, object> get;
       
        public CsvColumn(string path, string name = null, string format = null, string units = null, bool translate = false, Func<dynamic, object> get = null)
        {            
            this.name = name ?? path;
            this.path = path.Split('.');
            this.format = format;
            this.units = units;
            this.translate = translate;
            this.get = get;
        }

        /// <summary>
        /// Translates each dotted part of the name separately and joins the results with spaces, so
        /// "Session.Duration" gives the translations of "Session" and "Duration" separated by a
        /// space.
        /// </summary>
        public string GetName()
        {
            var nameParts = name.Split('.');
            return string.Join(" ", nameParts.Select(p => Translate.String(p)));
        }

        /// <summary>
        /// A delegate, when given, replaces the property chain; a null value or a missing property
        /// anywhere in the chain yields an empty string.
        /// </summary>
        public string GetText(object row)
        {
            var value = row;

            if (get != null)
            {
                value = get.Invoke(row);
            }
            else
            {
                foreach (var prop in path)
                {
                    value = GetPropertyValue(value, prop);
                    if (value == null)
                    {
                        return "";
                    }
                }
            }

            if (translate)
            {
                value = Translate.String(value);
            }

            if (format != null)
            {
                // Wraps the format into a composite specifier, so format "0.00" and value 1.5 give
                // "1.50" under the current culture.
                value = String.Format(String.Concat("{0:", format, "}"), value);
            }

            if (value != null && units != null)
            {
                // Units are appended after formatting; with units "s" the example above becomes
                // "1.50 s".
                value = String.Format("{0} {1}", value, units);
            }

            return (value != null ? value.ToString() : "")?.Trim() ?? "";
        }

        /// <summary>
        /// Any exception, such as one from a failing delegate, becomes null instead of propagating.
        /// </summary>
        public string TryGetText(object row)
        {
            try
            {
                return GetText(row);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Follows declared property types, so a property present only on a runtime subtype at some
        /// step is reported missing, even though GetText, which reads runtime types, would find it.
        /// </summary>
        public bool HasProperty(Type type)
        {
            foreach (var prop in path)
            {
                if ((type = GetPropertyType(type, prop)) == null)
                    return false;
            }
            return true;
        }

        private object GetPropertyValue(object obj, string property)
        {
            var pi = obj.GetType().GetProperty(property);
            return pi?.GetValue(obj, null);
        }

        private Type GetPropertyType(Type type, string property)
        {
            var pi = type.GetProperty(property);
            return pi?.PropertyType;
        }

    }
}
