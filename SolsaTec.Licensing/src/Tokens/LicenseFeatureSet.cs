/*
 * Stores plan limits as a string map serialized under "f" and reads them as raw strings, nullable
 * integers or booleans, treating absent keys as no limit or false. Equality and hashing compare
 * contents, so sets built in different key orders still match.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// Bir planın sınırları, token'a imzalı olarak basılır. Tanımsız anahtar ⇒ sınır yok / false.
/// </summary>
public sealed record LicenseFeatureSet
{
    /// <summary>Sınırsız sayı değeri.</summary>
    public const string Unlimited = "unlimited";

    [JsonPropertyName("f")] public Dictionary<string, string> Values { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// ToDictionary throws if two pairs share the same key.
    /// </summary>
    public static LicenseFeatureSet Of(params (string Key, string Value)[] pairs) =>
        new() { Values = pairs.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) };

    /// <summary>Ham değer; yoksa null.</summary>
    public string? Get(string key) => Values.TryGetValue(key, out var v) ? v : null;

    /// <summary>Sayısal sınır; "unlimited" ya da tanımsızsa null (= sınır yok).</summary>
    public int? GetInt(string key)
    {
        var v = Get(key);
        if (v is null || string.Equals(v, Unlimited, StringComparison.OrdinalIgnoreCase)) return null;
        // A value that fails to parse, such as "3.5", also yields null.
        return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Only "true" or "evet" (either case-insensitive) or "1" count as true.
    /// </summary>
    public bool GetBool(string key) =>
        Get(key) is { } v && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"
                              || v.Equals("evet", StringComparison.OrdinalIgnoreCase));

    public bool Equals(LicenseFeatureSet? other) =>
        other is not null && Values.Count == other.Values.Count &&
        Values.All(kv => other.Values.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>
    /// Keys are sorted first so the hash ignores insertion order, agreeing with Equals.
    /// </summary>
    public override int GetHashCode() =>
        Values.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Aggregate(17, (h, kv) => HashCode.Combine(h, kv.Key, kv.Value));
}
