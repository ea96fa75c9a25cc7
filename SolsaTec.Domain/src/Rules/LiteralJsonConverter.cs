using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolsaTec.Domain.Rules;

/// <summary>
/// Kural değerlerini <see cref="object"/> olarak JSON'dan okur ve JSON'a yazar:
/// null, mantıksal değer, metin ve sayı doğrudan .NET değerine çevrilir.
/// </summary>
public sealed class LiteralJsonConverter : JsonConverter<object?>
{
    /// <summary>JSON okuyucusu üzerindeki geçici değeri kural değerine çevirir.</summary>
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => Number(ref reader),
            _ => throw new JsonException($"Kural değeri olarak beklenmeyen JSON türü: {reader.TokenType}."),
        };

    /// <summary>
    /// Tam sayıyı long olarak, ondalıklı sayıyı double olarak geri verir.
    /// </summary>
    static object Number(ref Utf8JsonReader reader)
        => reader.TryGetInt64(out var i) ? i : reader.GetDouble();

    /// <summary>Kural değerini JSON'a yazar; tarihler "O" biçiminde metin, diğer türler metne çevrilir.</summary>
    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        // Case order decides how each value is written: a DateTime or DateOnly becomes an
        // "O"-format string, and any other unknown type becomes its invariant-culture string.
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case string s: writer.WriteStringValue(s); break;
            case bool b: writer.WriteBooleanValue(b); break;
            // A date is written as a string, so Read returns it as a string and never as a
            // DateTime; writing and reading back does not restore the original type.
            case DateTime d: writer.WriteStringValue(d.ToString("O")); break;
            case DateOnly d: writer.WriteStringValue(d.ToString("O")); break;
            case long l: writer.WriteNumberValue(l); break;
            case int i: writer.WriteNumberValue(i); break;
            // A decimal written here is read back as a long if it has no fractional part and as a
            // double otherwise, so precision past double's can be lost.
            case decimal m: writer.WriteNumberValue(m); break;
            case double dbl: writer.WriteNumberValue(dbl); break;
            case float f: writer.WriteNumberValue(f); break;
            // Guids and other non-primitive values end up as plain JSON strings.
            default: writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
        }
    }
}
