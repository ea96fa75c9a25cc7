/*
 * Reads a JSON catalog embedded in the assembly and answers lookups of tables and code lists from
 * it. The records map JSON property names onto a document of code lists and tables. Every public
 * member goes through one lazily parsed document. A load failure surfaces as CatalogLoadException
 * and, under Lazy's default mode, is thrown again on every later access.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolsaTec.Mikro.Catalog;

/// <summary>Bir tablonun adlandırılmış türetilmiş alanı.</summary>
public sealed record CatalogComputedField(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("sql")] string Sql,
    [property: JsonPropertyName("description")] string? Description = null);

/// <summary>
/// The optional arrays and maps stay null when the JSON omits them, so callers must check before
/// using them.
/// </summary>
public sealed record CatalogTable(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("recordLabel")] string? RecordLabel = null,
    [property: JsonPropertyName("noise")] string[]? Noise = null,
    [property: JsonPropertyName("fields")] Dictionary<string, CatalogField>? Fields = null,
    [property: JsonPropertyName("computed")] Dictionary<string, CatalogComputedField>? Computed = null);

/// <summary>
/// Code lists map a list name to code→label pairs, and tables map a key to its table.
/// </summary>
public sealed record CatalogDocument(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("codeLists")] Dictionary<string, Dictionary<string, string>>? CodeLists = null,
    [property: JsonPropertyName("tables")] Dictionary<string, CatalogTable>? Tables = null);

/// <summary>
/// Gömülü veri kataloğu — tablolar, kod listeleri ve türev ifadeleri.
/// </summary>
public static class MikroCatalog
{
    private const string ResourceName = "SolsaTec.Mikro.Catalog.mikro-catalog.json";

    /// <summary>
    /// Parsing happens on the first call to any public member, and concurrent first calls parse the
    /// document only once.
    /// </summary>
    private static readonly Lazy<CatalogDocument> Document = new(Load);

    /// <summary>Kaynağın içindeki kataloğun sürümü.</summary>
    public static string Version => Document.Value.Version;

    /// <summary>Katalogdaki tablo sayısı.</summary>
    public static int TableCount => Document.Value.Tables?.Count ?? 0;

    /// <summary>Adıyla bir tablo — eşleşmezse <c>null</c>.</summary>
    public static CatalogTable? Table(string tableName) =>
        Document.Value.Tables?.TryGetValue(tableName, out var t) is true ? t : null;

    /// <summary>Bir kod listesinin (ör. <c>"Para Birimi"</c>) kod → etiket haritası — eşleşmezse <c>null</c>.</summary>
    public static IReadOnlyDictionary<string, string>? CodeList(string name) =>
        Document.Value.CodeLists is { } l && l.TryGetValue(name, out var c) ? c : null;

    /// <summary>Bir alanın kendi kodları, yoksa bağlı olduğu kod listesi — ikisi de yoksa <c>null</c>.</summary>
    public static IReadOnlyDictionary<string, string>? Codes(CatalogField field)
    {
        if (field is null)
            return null;
        // Field codes win over the shared list, but an empty map counts as absent, so empty codes
        // with CodeList "Para Birimi" return that list.
        if (field.Codes is { Count: > 0 })
            return field.Codes;
        if (field.CodeList is null)
            return null;
        // An unknown list name gives null rather than an error.
        return Document.Value.CodeLists is { } l && l.TryGetValue(field.CodeList, out var c) ? c : null;
    }

    private static CatalogDocument Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A null stream means no resource with this exact manifest name is embedded.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new CatalogLoadException(
                $"Veri kataloğu gömülü kaynak olarak bulunamadı ({ResourceName}). Derleme yapılandırması bozulmuş olabilir.");
        try
        {
            // A JSON literal null deserializes to null, which is reported as an empty catalog.
            return JsonSerializer.Deserialize<CatalogDocument>(stream)
                ?? throw new CatalogLoadException("Veri kataloğu boş.");
        }
        catch (JsonException inner)
        {
            // Only JsonException is wrapped, and the inner exception keeps the parser's details.
            throw new CatalogLoadException($"Veri kataloğu okunamadı: {inner.Message}", inner);
        }
    }
}

/// <summary>
/// Gömülü kataloğun bulunamaması ya da ayrıştırılamaması.
/// </summary>
public sealed class CatalogLoadException(string message, Exception? inner = null) : Exception(message, inner);
