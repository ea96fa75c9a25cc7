using SolsaTec.Domain.Catalog;

namespace SolsaTec.Web.Models;

/// <summary>Alan seçicide ve koşul satırında gösterilen bir tablo alanı.</summary>
public sealed class FieldOption
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required FieldInfo Alan { get; init; }
    public ValueKind Tip => Alan.Kind;
    public required string TipAdi { get; init; }
    public FieldGroup Group => Alan.Group;
    public bool HasCodeList => CodeList.Count > 0;
    public IReadOnlyList<CodeOption> CodeList { get; init; } = [];

    /// <summary>Tablodaki sıra.</summary>
    public int Order { get; init; }
}

/// <summary>Kod listesinin bir seçeneği: saklanan değer ve adı.</summary>
public sealed record CodeOption(string Value, string Name);
