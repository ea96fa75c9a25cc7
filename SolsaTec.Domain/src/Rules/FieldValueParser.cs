using System.Globalization;
using System.Text.RegularExpressions;
using SolsaTec.Domain.Catalog;

namespace SolsaTec.Domain.Rules;

/// <summary>Bir değerin ayrıştırılıp ayrıştırılamaması.</summary>
public readonly record struct ParsedValue(object? Value, string? Error)
{
    /// <summary>Ayrıştırılabildi mi.</summary>
    public bool Ok => Error is null;

    /// <summary>Başarıyla ayrıştırılmış değer.</summary>
    public static ParsedValue Success(object? value) => new(value, null);

    /// <summary>Okuyucu dostu hatayla başarısız ayrıştırma.</summary>
    public static ParsedValue Fail(string error) => new(null, error);
}

/// <summary>
/// Alan türüne göre metin ayrıştırıcı.
/// </summary>
/// <remarks>
/// Düz metin her zaman kabul edilir. Sayılarda Türkçe biçimi de anlaşılır:
/// nokta binlik ayracı, virgül ondalık ayracı — "1500,23" ve "1.500,23" aynı sayıdır.
/// Karışık biçimler ("1,500.23") reddedilir; belirsizlik sessizce yanlış okunmasın.
/// </remarks>
public static class FieldValueParser
{
    /// <summary>
    /// Belirli bir alan için ayrıştırır: türüne göre çözümlenir, sayı alanında alanın tam sayı
    /// ve sınır bilgileri uygulanır — <paramref name="numeric"/> ise uzunluk gibi bir sayı kabul edilir.
    /// </summary>
    public static ParsedValue Parse(string? text, FieldInfo field, bool numeric = false)
    {
        // Length-style values ignore the field's own kind and bounds: they must be whole numbers
        // from 0 to int.MaxValue, so "3,5" or "-1" is refused even on a text field.
        if (numeric) return ParseNumber(text, "Karakter sayısı", integer: true, min: 0, max: int.MaxValue);

        // Only this overload applies the field's IsInteger, MinValue and MaxValue; the ValueKind
        // overload below parses numbers with no integer rule and no bounds.
        return field.Kind switch
        {
            ValueKind.Text => ParsedValue.Success(text ?? ""),
            ValueKind.Number => ParseNumber(text, "Bu alan sayı", field.IsInteger, field.MinValue, field.MaxValue),
            ValueKind.Date => ParseDate(text),
            ValueKind.Boolean => ParseBoolean(text),
            ValueKind.Guid => ParseGuid(text),
            _ => ParsedValue.Fail("Bu alanın tipi tanınmıyor."),
        };
    }

    /// <summary>Bir türe göre ayrıştırır. <paramref name="numeric"/>, uzunluk gibi sayısal yardımcı alanlar içindir.</summary>
    public static ParsedValue Parse(string? text, ValueKind kind, bool numeric = false)
    {
        if (numeric) return ParseNumber(text, "Karakter sayısı", integer: true, min: 0, max: int.MaxValue);

        return kind switch
        {
            ValueKind.Text => ParsedValue.Success(text ?? ""),
            ValueKind.Number => ParseNumber(text, "Bu alan sayı"),
            ValueKind.Date => ParseDate(text),
            ValueKind.Boolean => ParseBoolean(text),
            ValueKind.Guid => ParseGuid(text),
            _ => ParsedValue.Fail("Bu alanın tipi tanınmıyor."),
        };
    }

    /// <summary>
    /// An empty or blank text fails here too, since Guid.TryParse rejects it.
    /// </summary>
    static ParsedValue ParseGuid(string? text)
    {
        var value = (text ?? "").Trim();
        if (!Guid.TryParse(value, out var guid))
            return ParsedValue.Fail("Bu alan GUID ister: 00000000-0000-0000-0000-000000000000 biçiminde.");

        // Any accepted GUID spelling (braces, lower case, no hyphens) is stored as upper-case
        // hyphenated text, so equal GUIDs always give the same string.
        return ParsedValue.Success(guid.ToString("D").ToUpperInvariant());
    }

    static ParsedValue ParseNumber(string? text, string what, bool integer = false, long? min = null, long? max = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return ParsedValue.Fail("Bir değer girin.");
        var value = text.Trim();

        // The regex gate runs before decimal parsing so that mixed forms like "1,500.23" are
        // refused, not read as a different number; thousands groups must be exactly three digits
        // after a 1–3 digit head.
        if (!TurkishNumberStyle.IsMatch(value))
            return ParsedValue.Fail($"{what} olmalı — \"{value}\" okunamadı. Ondalık için virgül kullanın: 1500,23 ya da 1.500,23");

        // Dots are thousands separators and the comma is the decimal mark, so "1.500,23" becomes
        // "1500.23" before the invariant-culture parse.
        var canonical = value.Replace(".", "").Replace(',', '.');
        // TryParse can still fail after the regex passes, for example when the digits exceed
        // decimal's range.
        if (!decimal.TryParse(canonical, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            return ParsedValue.Fail($"{what} olmalı — \"{value}\" bir sayı değil.");

        // For integer fields "12,0" passes, because 12.0 equals its truncation; only a nonzero
        // fraction is rejected.
        if (integer && number != decimal.Truncate(number))
            return ParsedValue.Fail($"Bu alan tam sayı — \"{value}\" ondalıklı. Küsurat girilemez.");

        // Bounds are checked on the full decimal value and are inclusive: with max 10, "10" passes
        // and "10,5" fails.
        if (min is not null && number < min) return ParsedValue.Fail($"Bu alan en az {min} olabilir — \"{value}\" küçük.");
        if (max is not null && number > max) return ParsedValue.Fail($"Bu alan en fazla {max} olabilir — \"{value}\" büyük.");

        return ParsedValue.Success(integer ? decimal.Truncate(number) : number);
    }

    /// <summary>
    /// Değeri belirti ekranında gösterilecek biçime çevirir. Sayıda Türkçe ondalık:
    /// 1500,23 — ayrıştırmayla birebir aynı biçim, geri okunduğunda farklı sayı olmaz.
    /// </summary>
    public static string Format(object? value, ValueKind kind, bool numeric = false)
    {
        if (value is null) return "";

        if (numeric || kind == ValueKind.Number)
        {
            // Integer, double and decimal values all go through decimal here, so a value too large
            // for decimal throws instead of being formatted.
            var number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // The "#" pattern drops trailing zeros and the point is swapped for a comma, so
            // 1500.230m gives "1500,23". No thousands dots are written, and ParseNumber reads this
            // form back to the same number.
            return number.ToString("0.############################", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        static string Date(object v)
        {
            var date = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
            // A date with no time of day is written without "HH:mm"; both forms are in ParseDate's
            // exact format list.
            return date.TimeOfDay == TimeSpan.Zero
                ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                : date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        return kind switch
        {
            ValueKind.Date => Date(value),
            ValueKind.Boolean => Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
        };
    }

    static ParsedValue ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return ParsedValue.Fail("Bir tarih girin.");
        var value = text.Trim();

        string[] formats =
        [
            "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss",
            "dd.MM.yyyy", "dd.MM.yyyy HH:mm",
            "d.M.yyyy", "d/M/yyyy", "d.M.yyyy HH:mm", "d/M/yyyy HH:mm",
        ];
        // Exact formats are tried first so that "05.03.2024" and "05/03/2024" are always read as
        // day.month; only text matching none of them falls through to the general parse.
        if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return ParsedValue.Success(date);

        // ISO ve Türkçe dışındaki biçimler .NET ayrıştırmasına bırakılır; yine de anlaşılmazsa reddedilir.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return ParsedValue.Success(date);

        return ParsedValue.Fail($"Bu alan tarih olmalı — \"{value}\" bir tarih değil.");
    }

    static ParsedValue ParseBoolean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return ParsedValue.Fail("Evet ya da Hayır seçin.");
        var v = text.Trim().ToLowerInvariant();

        return v switch
        {
            "evet" or "true" or "var" or "1" => ParsedValue.Success(true),
            "hayır" or "hayir" or "yok" or "false" or "0" => ParsedValue.Success(false),
            _ => ParsedValue.Fail($"Bu alan Evet/Hayır olmalı — \"{text.Trim()}\" anlaşılmadı."),
        };
    }

    /// <summary>
    /// Leading and trailing spaces are not allowed by the pattern, which is why callers trim first.
    /// </summary>
    static readonly Regex TurkishNumberStyle = new(
        @"^[+-]?(?:\d{1,3}(?:\.\d{3})+|\d+)(?:,\d+)?$", RegexOptions.Compiled);
}
