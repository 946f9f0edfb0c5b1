using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Data;

namespace ObnoTec.Localization
{
    /// <summary>
    /// Use the Translate class from xaml or code beihind to insert translations
    /// </summary>
    public static class Translate
    {
        static Dictionary<Type, Func<object, Tuple<string, string>>> translateHandlers = new Dictionary<Type, Func<object, Tuple<string, string>>>();

        /// <summary>
        /// Translate object by key and convert it to a string
        /// </summary>
        /// <param name="key"></param>
        /// <returns>the translation object as a string, if it cannot return the key</returns>
        public static string String(this object key)
        {
            if (key == null)
            {
                return null;
            }

            Func<object, Tuple<string, string>> handler;
            if (translateHandlers.TryGetValue(key.GetType(), out handler))
            {
                var tuple = handler(key);
                return String(tuple.Item1, tuple.Item2);
            }

            return String(key.ToString());
        }

        public static string Format(string format, params object[] args)
        {
            return String(string.Format(format, args));
        }

        /// <summary>
        /// Translate a string
        /// </summary>
        /// <param name="key">key to translate</param>
        /// <returns>the translation string, if it cannot return the key</returns>
        public static string String(string key)
        {
            return TranslationManager.Instance.Translate(key) as string ?? "";
        }

        public static string String(string key, string defaultValue)
        {
            return TranslationManager.Instance.TryTranslate(key, defaultValue) as string ?? "";
        }

        /// <summary>
        /// Translate a binary file (XPS, images, etc) to a stream
        /// </summary>
        /// <param name="key">key to translate</param>
        /// <returns>the requested file as a stream, null if the requested file cannot be found</returns>
        public static Stream Stream(string key)
        {
            return TranslationManager.Instance.Translate(key) as Stream;
        }

        /// <summary>
        /// Return a binding for a translated string for use with WPF controls
        /// </summary>
        /// <param name="key">key to translate</param>
        /// <returns>the requested object</returns>
        public static Binding Binding(string key)
        {
            return new Binding("Value")
            {
                Source = new TranslationData(key),
                Mode = BindingMode.OneWay,
            };
        }

        /// <summary>
        /// Register a custom handler to translate a type of object
        /// </summary>
        /// <param name="handler">custom handler</param>
        public static void AddTranslateHandler<T>(Func<T, Tuple<string, string>> handler)
        {
            translateHandlers.Add(typeof(T), o => handler((T)o));
        }
    }
}
