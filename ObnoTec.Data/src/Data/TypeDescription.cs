using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace ObnoTec.Data
{
    public class TypeDescription
    {
        public bool IsKeyAuto { get; set; }
        public string TableName { get; set; }
        public FieldDescription Key { get; set; }
        public FieldDescription[] Fields { get; set; }
        public FieldDescription[] AllFields { get; set; }

        // Cache für die Beschreibungen
        private static readonly Dictionary<Type, TypeDescription> descriptions = new Dictionary<Type, TypeDescription>();
        private static readonly object locker = new object();

        // Holt die Beschreibung aus dem Cache oder erstellt eine neue wenn sie noch nicht vorhanden ist
        public static TypeDescription Get(Type type)
        {
            lock (locker) {
                if (!descriptions.TryGetValue(type, out TypeDescription desc)) {
                    var fields = GetProperties(type).SelectMany(GetFieldDescriptions).ToArray();
                    var key = fields.SingleOrDefault(f => f.Property.HasAttribute<KeyAttribute>());
                    if (key == null) key = fields.SingleOrDefault(f => f.Name.ToLowerInvariant() == "id");
                    descriptions.Add(type, desc = new TypeDescription {
                        Key = key,
                        Fields = fields.Where(f => (object)f != (object)key).ToArray(),
                        AllFields = fields,
                        TableName = GetTableName(type),
                        IsKeyAuto = key != null && key.Type == typeof(long) && !key.Property.HasAttribute<NotAutoIdAttribute>()
                    });
                }
                return desc;
            }
        }

        // Errechnet den Tabellennamen aus dem Typnamen
        private static string GetTableName(Type type)
        {
            string actual = type.Name.ToLowerInvariant();
            return actual.EndsWith("y") ? actual.Substring(0, actual.Length - 1) + "ies" :
                actual.EndsWith("s") ? actual : actual + "s";
        }

        // Gibt alle Eigenschaften des Typs zurück die für die Datenbank relevant sind
        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties().Where(p => p.CanRead && p.CanWrite && !p.HasAttribute<IgnoreAttribute>());
        }

        // Erstellt die Feldbeschreibungen für eine Eigenschaft
        private static IEnumerable<FieldDescription> GetFieldDescriptions(PropertyInfo prop)
        {
            // Falls das Attribut [Jagged] vorhanden ist dann werden die Unter-Eigenschaften berücksichtigt
            if (prop.HasAttribute<JaggedAttribute>()) {
                return GetProperties(prop.PropertyType)
                    .Select(p => new JaggedFieldDescription { Parent = prop, Property = p })
                    .ToArray();
            }
            return new[] { new FieldDescription { Property = prop } };
        }
    }
}
