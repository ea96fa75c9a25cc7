/*
 * Describes a catalog table: its name, display name, identity column and field map keyed by field
 * key, with an optional user column, record label expression and set of noise fields.
 */
using System.Collections.Generic;

namespace SolsaTec.Domain.Catalog;

public sealed record TableInfo
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>Kuralin hangi satira karar verebilmesi icin ana tabloda hic kimseye acilmayan, teknik kimlik alani.</summary>
    public required string IdentityColumn { get; init; }

    public required IReadOnlyDictionary<string, FieldInfo> Fields { get; init; }

    public string? UserColumn { get; init; }

    public string? RecordLabelExpression { get; init; }

    /// <summary>
    /// Defaults to an empty set with ordinal, case-sensitive matching.
    /// </summary>
    public IReadOnlySet<string> NoiseFields { get; init; } = new HashSet<string>(System.StringComparer.Ordinal);

    /// <summary>
    /// Looks the key up in Fields. An unknown key throws CatalogException naming both the key and
    /// the table's display name rather than returning null.
    /// </summary>
    public FieldInfo Field(string key)
        => Fields.TryGetValue(key, out var f) ? f : throw new CatalogException(
            $"'{key}' alanı '{DisplayName}' tablosunun kataloğunda bulunamadı.");
}
