using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Web.Models;

/// <summary>
/// Düzenleyicinin satırları ile kuralın koşul grupları arasında çeviri. Değerler alanın türüne göre
/// <see cref="FieldValueParser"/> ile okunur ve aynı biçimde geri yazılır.
/// </summary>
public static class ConditionRows
{
    /// <summary>Tablonun alanları, okundukları (tablodaki) sırayla.</summary>
    public static IReadOnlyList<FieldOption> Fields(TableInfo table) =>
        [.. table.Fields.Values.Select((f, i) => new FieldOption
        {
            Key = f.Key,
            Name = f.DisplayName,
            Alan = f,
            TipAdi = f.CodeList is { Count: > 0 } ? "liste" : KindName(f.Kind),
            CodeList = [.. (f.CodeList ?? new Dictionary<string, string>()).Select(c => new CodeOption(c.Key, c.Value))],
            Order = i,
        })];

    /// <summary>
    /// Güncellemede yok sayılabilen alanlar: yalnız tablonun kendi sütunları; derleyici hesaplanan ve
    /// görünüm alanlarını kabul etmez.
    /// </summary>
    public static IReadOnlyList<FieldOption> Ignorable(IReadOnlyList<FieldOption> fields) =>
        [.. fields.Where(f => f.Alan.Source == FieldSource.Column)];

    private static string KindName(ValueKind kind) => kind switch
    {
        ValueKind.Text => "metin",
        ValueKind.Number => "sayı",
        ValueKind.Date => "tarih",
        ValueKind.Boolean => "evet/hayır",
        _ => "kimlik",
    };

    /// <summary>
    /// Satırlardan grup kurar. Okunamayan satırın iletisi <paramref name="errors"/>'a yazılır ve satır
    /// gruba girmez; çağıran, ileti varsa kaydetmez.
    /// </summary>
    public static ConditionGroup ToGroup(GroupOperator op, IEnumerable<EditorRow> rows,
        IReadOnlyList<FieldOption> fields, IDictionary<EditorRow, string> errors)
    {
        var leaves = new List<ConditionNode>();
        foreach (var row in rows)
        {
            var (leaf, error) = ToLeaf(row, fields);
            if (leaf is not null) leaves.Add(leaf);
            else errors[row] = error!;
        }
        return new ConditionGroup(op, leaves);
    }

    private static (ConditionLeaf? Leaf, string? Error) ToLeaf(EditorRow row, IReadOnlyList<FieldOption> fields)
    {
        var field = Find(fields, row.FieldKey);
        if (field is null)
            return (null, row.FieldKey is null ? "Alan seçin." : $"'{row.FieldKey}' alanı bu tabloda yok.");

        var info = OperatorCatalog.Describe(row.Operator);
        // Liste işleçlerinde değerler virgülle ayrılır; uzunluk işleçlerinde değer bir sayıdır.
        string?[] texts = info.ValueCount switch
        {
            0 => [],
            1 => [row.Value1],
            2 => [row.Value1, row.Value2],
            _ => [.. (row.List ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
        };
        if (info.ValueCount == -1 && texts.Length == 0) return (null, "En az bir değer girin.");
        if (info.ValueCount > 0 && texts.Any(string.IsNullOrWhiteSpace)) return (null, "Bir değer girin.");

        var values = new List<ConditionValue>();
        foreach (var text in texts)
        {
            var parsed = FieldValueParser.Parse(text, field.Alan, info.NumericValue);
            if (!parsed.Ok) return (null, parsed.Error);
            values.Add(new LiteralValue(parsed.Value));
        }
        return (new ConditionLeaf(field.Key, row.Operator, values), null);
    }

    /// <summary>
    /// Kayıtlı grubun satırları; alanı bilinmeyen değer metin olarak yazılır. Anahtar, tablodaki
    /// yazılışıyla satıra geçer.
    /// </summary>
    public static List<EditorRow> FromGroup(ConditionGroup? group, IReadOnlyList<FieldOption> fields) =>
        group is null ? [] : [.. group.Children.OfType<ConditionLeaf>().Select(leaf =>
        {
            var info = OperatorCatalog.Describe(leaf.Operator);
            var field = Find(fields, leaf.FieldKey);
            var key = field?.Key ?? leaf.FieldKey;
            var texts = leaf.Values.Select(v => FieldValueParser.Format((v as LiteralValue)?.Value, field?.Tip ?? ValueKind.Text, info.NumericValue)).ToList();
            return info.ValueCount == -1
                ? new EditorRow { FieldKey = key, Operator = leaf.Operator, List = string.Join(", ", texts) }
                : new EditorRow { FieldKey = key, Operator = leaf.Operator, Value1 = texts.ElementAtOrDefault(0), Value2 = texts.ElementAtOrDefault(1) };
        })];

    // Alan adları, SQL Server'da olduğu gibi büyük/küçük harf ayırmadan eşleşir.
    private static FieldOption? Find(IReadOnlyList<FieldOption> fields, string? key) =>
        fields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
}
