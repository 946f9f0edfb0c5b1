/*
 * Checks that packet serialization round-trips every model type the writer registers, and that
 * null entries and a length with no data behind it are handled. The model list is read by
 * reflection from the writer's private static typeIds dictionary, ordered by id, and fed to a
 * theory one type name at a time. Each case fills an instance with distinct values, writes it with
 * a trailing -1, reads it back through the reader method named after the type, and compares text
 * descriptions of both objects.
 */
using System.Reflection;
using ObnoTec.Models;
using Xunit;

namespace ObnoTec.Data.Tests;

public class PacketTests
{
    /// <summary>
    /// If the field does not hold a Dictionary&lt;Type, int&gt;, the pattern match fails and Models
    /// is null. Ordering by id gives a fixed case order.
    /// </summary>
    private static readonly Type[] Models = typeof(PacketWriter).GetField("typeIds", BindingFlags.NonPublic | BindingFlags.Static)
        .GetValue(null) is Dictionary<Type, int> ids ? ids.OrderBy(x => x.Value).Select(x => x.Key).ToArray() : null;

    public static IEnumerable<object[]> ModelTypes => Models.Select(t => new object[] { t.Name });

    [Theory]
    [MemberData(nameof(ModelTypes))]
    public void EachModelRoundTrips(string name)
    {
        // Single requires the type names of the registered models to be unique.
        var type = Models.Single(t => t.Name == name);
        var model = Fill(type, 1);
        var writer = new PacketWriter(new MemoryStream());
        // The cast selects the IPacketable overload of Write.
        writer.Write((IPacketable)model);
        // The trailing -1 shows whether the reader consumed exactly the bytes written for the
        // model; a read that stops early or runs long leaves the final ReadInt32 misaligned.
        writer.Write(-1);

        var reader = new PacketReader(((MemoryStream)writer.BaseStream).ToArray());
        // The method is found by name, for example "ReadPatient"; if none exists, GetMethod
        // returns null and the Invoke call throws NullReferenceException.
        var read = typeof(PacketReader).GetMethod("Read" + name).Invoke(reader, null);

        // Comparing descriptions compares member values rather than object references.
        Assert.Equal(Describe(model), Describe(read));
        Assert.Equal(-1, reader.ReadInt32());
    }

    [Fact]
    public void NullAndTruncatedPacketsAreTold()
    {
        var writer = new PacketWriter();
        writer.Write((IPacketable)null);
        writer.WriteArray(new Patient[] { null }, p => writer.Write(p));
        // The third ReadArray reads this 1000 where a length belongs; with no elements after it,
        // the test expects InvalidDataException rather than a short array.
        writer.Write(1000);

        var reader = new PacketReader(writer.GetMemoryStream().ToArray());
        Assert.Null(reader.ReadPatient());
        Assert.Null(reader.ReadArray(() => reader.ReadPatient()).Single());
        Assert.Throws<InvalidDataException>(() => reader.ReadArray(() => reader.ReadInt32()));
    }

    // A value for every member the wire format carries, different for each member.
    private static object Fill(Type type, int seed)
    {
        if (type == typeof(string)) return "s" + seed;
        if (type == typeof(bool)) return true;
        if (type == typeof(DateTime)) return new DateTime(2020, 1, 1).AddMinutes(seed);
        if (type == typeof(TimeSpan)) return TimeSpan.FromSeconds(seed);
        // Every enum gets the value 1 whatever the seed.
        if (type.IsEnum) return Enum.ToObject(type, 1);
        if (type == typeof(Sample)) return new Sample(seed * 0.5, seed % 30, SampleType.Work);
        // seed % 250 keeps the value inside byte range so ChangeType cannot overflow, e.g. seed
        // 260 becomes 10.
        if (type.IsPrimitive) return Convert.ChangeType(seed % 250, type);
        if (type.IsArray)
        {
            // Arrays get two elements, seeded seed and seed + 1.
            var array = Array.CreateInstance(type.GetElementType(), 2);
            for (int i = 0; i < 2; i++) array.SetValue(Fill(type.GetElementType(), seed + i), i);
            return array;
        }
        // Abstract types and interfaces cannot be instantiated, so they stay null. Seeds grow with
        // every member filled, so once they pass 1000 any nested Patient is left null, which
        // bounds the nesting.
        if (type.IsAbstract || type.IsInterface || type == typeof(Patient) && seed > 1000) return null;
        var model = Activator.CreateInstance(type);
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            field.SetValue(model, Fill(field.FieldType, seed += 7));
        foreach (var property in type.GetProperties().Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0))
            property.SetValue(model, Fill(property.PropertyType, seed += 7));
        return model;
    }

    private static string Describe(object value, int depth = 0)
    {
        // Cutting off past depth 3 ends cycles. Both sides are cut at the same depth, so the
        // comparison stays even.
        if (value == null || depth > 3) return "null";
        var type = value.GetType();
        if (value is string || type.IsPrimitive || type.IsEnum || value is DateTime || value is TimeSpan || value is Sample) return value.ToString();
        // Strings were handled above, so only real collections reach this branch.
        if (value is System.Collections.IEnumerable items)
            return "[" + string.Join(",", items.Cast<object>().Select(x => Describe(x, depth + 1))) + "]";
        var members = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + Describe(f.GetValue(value), depth + 1))
            .Concat(type.GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + "=" + Describe(p.GetValue(value), depth + 1)));
        return type.Name + "{" + string.Join(";", members) + "}";
    }
}
