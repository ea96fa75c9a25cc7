/*
 * Renders names and values as T-SQL text for the rule compiler. Identifiers are bracketed and text
 * becomes N-prefixed strings. Typed values are formatted by ValueKind with invariant culture, so
 * output does not depend on the process locale.
 */
using System.Globalization;
using SolsaTec.Domain.Catalog;

namespace SolsaTec.Domain.Compilation;

public static class SqlLiteral
{
    /// <summary>
    /// Single-quote doubling only.
    /// </summary>
    public static string Text(string value) => value is null ? "N''" : $"N'{value.Replace("'", "''")}'";

    /// <summary>
    /// Closing brackets are doubled, so a]b becomes [a]]b].
    /// </summary>
    public static string Identifier(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new RuleCompilationException("Boş tanımlayıcı SQL'e yazılamaz.");
        return $"[{name.Replace("]", "]]")}]";
    }

    /// <summary>
    /// A null value is SQL NULL for every kind; Guid values are written as text.
    /// </summary>
    public static string For(object? value, ValueKind kind) => value is null ? "NULL" : kind switch
    {
        ValueKind.Text => Text(Convert.ToString(value, CultureInfo.InvariantCulture)!),
        ValueKind.Number => Number(value),
        ValueKind.Date => DateLiteral(value),
        ValueKind.Boolean => Bool(value),
        ValueKind.Guid => Text(Convert.ToString(value, CultureInfo.InvariantCulture)!),
        _ => throw new RuleCompilationException($"Bilinmeyen değer tipi: {kind}"),
    };

    private static string Number(object value)
    {
        var text = value switch
        {
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        };
        // Invariant formatting uses '.' as the separator. Any character other than digits, sign,
        // point or exponent, such as the NaN or Infinity text of a double, is refused.
        if (text.Any(c => !(char.IsAsciiDigit(c) || c is '-' or '.' or 'E' or 'e' or '+')))
            throw new RuleCompilationException($"Sayısal değer beklenirken '{text}' üretildi.");
        return text;
    }

    private static string DateLiteral(object value)
    {
        var date = value switch
        {
            DateTime dateTime => dateTime,
            DateOnly dateOnly => dateOnly.ToDateTime(TimeOnly.MinValue),
            _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture),
        };
        // Midnight values use the unseparated yyyyMMdd form; any other time uses ISO form with T.
        return date.TimeOfDay == TimeSpan.Zero
            ? $"'{date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}'"
            : $"'{date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}'";
    }

    /// <summary>
    /// Booleans become the bit literals 1 and 0.
    /// </summary>
    private static string Bool(object value) => Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
}
