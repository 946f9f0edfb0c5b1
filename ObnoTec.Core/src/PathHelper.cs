/*
 * Paths the applications keep their files under: a machine-wide folder named after the company and
 * product of the running program (so a program's window and its service share it), and the
 * program's own folder. Loads no WPF type, so a service can use it.
 */
using System;
using System.IO;
using System.Reflection;

namespace ObnoTec
{
    public static class PathHelper
    {
        /// <summary>
        /// CommonApplicationData\Company\Product\name; the folder itself is created if missing.
        /// </summary>
        public static string CommonAppData(string name)
        {
            var assembly = Assembly.GetEntryAssembly();
            var company = (assembly?.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company).NullIfEmpty() ?? "ObnoTec";
            var product = (assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product).NullIfEmpty() ?? "ObnoTec";
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company, product);
            DirectoryUtil.EnsureDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// The folder the program runs from.
        /// </summary>
        public static string GetAppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string NullIfEmpty(this string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    public static class DirectoryUtil
    {
        /// <summary>
        /// Creates the folder, with its parents, unless it exists.
        /// </summary>
        public static void EnsureDirectory(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
