/*
 * Supplies System.Text.Json converters that write Uri values as absolute strings and Color4 and
 * Vector2 values as objects with named float fields. Reads look properties up by exact,
 * case-sensitive name, so field order does not matter on input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenTK.Mathematics;

namespace Octopus.Colori.Core;

public sealed class AbsoluteUriConverter : JsonConverter<Uri>
{
    /// <summary>
    /// A non-string token makes GetString throw, and a relative string makes the Uri constructor
    /// throw.
    /// </summary>
    public override Uri? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Pass the original string (which is absolute) back to the constructor
        return new Uri(reader.GetString()!, UriKind.Absolute);
    }

    /// <summary>
    /// AbsoluteUri throws for a relative Uri, so only absolute values can be written.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Uri value, JsonSerializerOptions options)
    {
        // Write the full URI (e.g., https://example.com/image.png)
        writer.WriteStringValue(value.AbsoluteUri);
    }
}

public sealed class JsonColor4Converter : JsonConverter<Color4>
{
    public override Color4 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole object, as a converter must; the using frees the document
        // once the floats are copied out.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // A missing property throws KeyNotFoundException, so all four fields are required; extra
        // properties are ignored.
        var r = root.GetProperty("R").GetSingle();
        var g = root.GetProperty("G").GetSingle();
        var b = root.GetProperty("B").GetSingle();
        var a = root.GetProperty("A").GetSingle();

        return new Color4(r, g, b, a);
    }

    public override void Write(Utf8JsonWriter writer, Color4 value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("R", value.R);
        writer.WriteNumber("G", value.G);
        writer.WriteNumber("B", value.B);
        writer.WriteNumber("A", value.A);
        writer.WriteEndObject();
    }
}

public sealed class JsonVector2Converter : JsonConverter<Vector2>
{
    public override Vector2 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return new Vector2(doc.RootElement.GetProperty("X").GetSingle(), doc.RootElement.GetProperty("Y").GetSingle());
    }

    public override void Write(Utf8JsonWriter writer, Vector2 value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("X", value.X);
        writer.WriteNumber("Y", value.Y);
        writer.WriteEndObject();
    }
}
