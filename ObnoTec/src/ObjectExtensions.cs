/*
 * Small extension methods the application calls: copying same-named properties between a model
 * and its editing view model (and telling whether a copy would change anything), a random string
 * for unique names, and reading a stream to its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ObnoTec
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies every readable property of source to the writable property of target with the
        /// same name and a compatible type. A null source copies nothing.
        /// </summary>
        public static void SetPropertiesFrom(this object target, object source)
        {
            foreach (var (to, from) in GetPairs(target, source))
            {
                to.SetValue(target, from.GetValue(source));
            }
        }

        /// <summary>
        /// True when SetPropertiesFrom would change at least one property of target.
        /// </summary>
        public static bool CanSetPropertiesFrom(this object target, object source)
        {
            return GetPairs(target, source).Any(p => !Equals(p.Item1.GetValue(target), p.Item2.GetValue(source)));
        }

        private static IEnumerable<(PropertyInfo, PropertyInfo)> GetPairs(object target, object source)
        {
            if (target == null || source == null)
                yield break;
            foreach (var from in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!from.CanRead || from.GetIndexParameters().Length > 0)
                    continue;
                var to = target.GetType().GetProperty(from.Name, BindingFlags.Public | BindingFlags.Instance);
                if (to != null && to.CanWrite && to.GetSetMethod() != null && to.GetIndexParameters().Length == 0 && to.PropertyType.IsAssignableFrom(from.PropertyType))
                    yield return (to, from);
            }
        }

        /// <summary>
        /// A string of length lowercase letters and digits.
        /// </summary>
        public static string NextString(this Random random, int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[random.Next(chars.Length)]).ToArray());
        }

        public static byte[] ToByteArray(this Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
