/*
 * Describes each comparison operator for the wizard and decides which operators a field may use.
 * OperatorInfo carries an operator's label, how many values it takes and a sentence template,
 * which Describe fills in. OperatorCatalog builds one shared instance per operator, groups these
 * into arrays by value kind, and For picks an array from the field's code list or kind. IsValid
 * and the catalog's Describe then run their lookups against those arrays.
 */
using System.Text.Json.Serialization;
using SolsaTec.Domain.Catalog;

namespace SolsaTec.Domain.Rules;

/// <summary>Bir işlecin sihirbazda nasıl görüneceği.</summary>
/// <param name="Operator">İşleç.</param>
/// <param name="Label">Sade Türkçe ad.</param>
/// <param name="ValueCount">Kaç değer istediği. -1 = sınırsız (liste).</param>
/// <param name="NumericValue">İstenen değer bir <em>sayı</em> mı (sayı alanında bile). "Karakter sayısı 42":
/// 42 alanın değeri değil, alanın uzunluğunu sınayan sayı — orada sayı girişi istenir.</param>
/// <param name="Summary">"{0} {1}" biçiminde cümle.</param>
public sealed record OperatorInfo(
    CompareOperator Operator, string Label, int ValueCount,
    bool NumericValue = false, string? Summary = null)
{
    /// <summary>İşleçli bir koşulun düz Türkçe hali: "KontrolBelgeTipi şunlardan biri: 05".</summary>
    public string Describe(string field, string? v1 = null, string? v2 = null)
        => Summary is null
            ? string.Join(' ', new[] { field, v1, v2, Label }.Where(s => !string.IsNullOrEmpty(s)))
            : string.Format(Summary, field, v1 ?? "…", v2 ?? "…");
}

/// <summary>
/// Alan türüne göre anlamlı işleçler — sihirbaz neleri sunacağını buradan bilir.
/// "Büyük" bir GUID'de anlamsız; "listede mi" sayıda aynı anlamı taşıyor.
/// </summary>
public static class OperatorCatalog
{
    /// <summary>
    /// Static fields are initialised in textual order, so these single instances must be declared
    /// above the arrays that reference them; moved below, the arrays would capture nulls.
    /// ValueCount is 0 for the emptiness and change checks, 2 for Between and NotBetween, and -1
    /// for the list operators.
    /// </summary>
    static readonly OperatorInfo Equals_ = new(CompareOperator.Equals, "eşit", 1, Summary: "{0} {1}");
    static readonly OperatorInfo NotEquals = new(CompareOperator.NotEquals, "eşit değil", 1, Summary: "{0} {1} değil");
    static readonly OperatorInfo Greater = new(CompareOperator.Greater, "büyük", 1, Summary: "{0} {1} üzerinde");
    static readonly OperatorInfo GreaterOrEqual = new(CompareOperator.GreaterOrEqual, "büyük veya eşit", 1, Summary: "{0} en az {1}");
    static readonly OperatorInfo Less = new(CompareOperator.Less, "küçük", 1, Summary: "{0} {1} altında");
    static readonly OperatorInfo LessOrEqual = new(CompareOperator.LessOrEqual, "küçük veya eşit", 1, Summary: "{0} en fazla {1}");
    static readonly OperatorInfo Between = new(CompareOperator.Between, "arasında", 2, Summary: "{0} {1} ile {2} arasında");
    static readonly OperatorInfo NotBetween = new(CompareOperator.NotBetween, "arasında değil", 2, Summary: "{0} {1} ile {2} arasında değil");
    static readonly OperatorInfo InList = new(CompareOperator.InList, "şunlardan biri", -1, Summary: "{0} şunlardan biri: {1}");
    static readonly OperatorInfo NotInList = new(CompareOperator.NotInList, "şunlardan biri değil", -1, Summary: "{0} şunların dışında: {1}");
    static readonly OperatorInfo Like = new(CompareOperator.Like, "ile başlıyor", 1, Summary: "{0} {1} ile başlıyor");
    static readonly OperatorInfo NotLike = new(CompareOperator.NotLike, "ile başlamıyor", 1, Summary: "{0} {1} ile başlamıyor");
    static readonly OperatorInfo Contains = new(CompareOperator.Contains, "içeriyor", 1, Summary: "{0} {1} içeriyor");
    static readonly OperatorInfo NotContains = new(CompareOperator.NotContains, "içermiyor", 1, Summary: "{0} {1} içermiyor");
    static readonly OperatorInfo IsEmpty = new(CompareOperator.IsEmpty, "boş", 0, Summary: "{0} boş");
    static readonly OperatorInfo IsNotEmpty = new(CompareOperator.IsNotEmpty, "dolu", 0, Summary: "{0} dolu");
    static readonly OperatorInfo Changed = new(CompareOperator.Changed, "SET listesinde", 0, Summary: "{0} SET listesinde");
    static readonly OperatorInfo NotChanged = new(CompareOperator.NotChanged, "SET listesinde değil", 0, Summary: "{0} SET listesinde değil");
    static readonly OperatorInfo Untouched = new(CompareOperator.Untouched, "değişmedi", 0, Summary: "{0} değişmedi");
    static readonly OperatorInfo Touched = new(CompareOperator.Touched, "değişti", 0, Summary: "{0} değişti");
    /// <summary>
    /// NumericValue marks a value that counts characters rather than holding the field's own value.
    /// It matches the numeric flag of FieldValueParser.Parse, which then accepts only a whole
    /// number from 0 to int.MaxValue. For example, "Ad tam 10 karakter" checks length 10.
    /// </summary>
    static readonly OperatorInfo LengthEquals = new(CompareOperator.LengthEquals, "karakter sayısı", 1, NumericValue: true, Summary: "{0} tam {1} karakter");
    static readonly OperatorInfo LengthAtLeast = new(CompareOperator.LengthAtLeast, "en az … karakter", 1, NumericValue: true, Summary: "{0} en az {1} karakter");
    static readonly OperatorInfo LengthAtMost = new(CompareOperator.LengthAtMost, "en fazla … karakter", 1, NumericValue: true, Summary: "{0} en fazla {1} karakter");

    /// <summary>
    /// Text is the only kind-specific array holding the length operators, and it also has prefix
    /// and substring matching; it has no ordering or range operators.
    /// </summary>
    static readonly OperatorInfo[] Text =
    [
        Equals_,
        NotEquals,
        Like,
        NotLike,
        Contains,
        NotContains,
        InList,
        NotInList,
        IsEmpty,
        IsNotEmpty,
        LengthAtLeast,
        LengthAtMost,
        LengthEquals,
        Untouched,
        Touched,
    ];

    /// <summary>
    /// Numbers get ordering, ranges and lists but no text matching or length checks. Unknown kinds
    /// also fall back to this array in For.
    /// </summary>
    static readonly OperatorInfo[] Number =
    [
        Equals_,
        NotEquals,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Between,
        NotBetween,
        InList,
        NotInList,
        IsEmpty,
        IsNotEmpty,
        Untouched,
        Touched,
    ];

    /// <summary>
    /// Dates have the same ordering and range operators as numbers but no list membership.
    /// </summary>
    static readonly OperatorInfo[] Date =
    [
        Equals_,
        NotEquals,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Between,
        NotBetween,
        IsEmpty,
        IsNotEmpty,
        Untouched,
        Touched,
    ];

    /// <summary>
    /// A boolean only supports equality and the change checks, so there are no emptiness, ordering
    /// or list operators.
    /// </summary>
    static readonly OperatorInfo[] Boolean =
    [
        Equals_,
        NotEquals,
        Untouched,
        Touched,
    ];

    /// <summary>
    /// GUIDs allow equality and emptiness; ordering has no meaning for them.
    /// </summary>
    static readonly OperatorInfo[] Guid =
    [
        Equals_,
        NotEquals,
        IsEmpty,
        IsNotEmpty,
        Untouched,
        Touched,
    ];

    /// <summary>
    /// Chosen ahead of the field's kind whenever a code list exists, so a coded numeric field loses
    /// Greater and Between and keeps only equality, list and change operators.
    /// </summary>
    static readonly OperatorInfo[] Coded =
    [
        Equals_,
        NotEquals,
        InList,
        NotInList,
        IsEmpty,
        IsNotEmpty,
        Untouched,
        Touched,
    ];

    /// <summary>
    /// Only the catalog's Describe searches this array; an operator missing from it makes Describe
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    static readonly OperatorInfo[] All =
    [
        Equals_,
        NotEquals,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Like,
        NotLike,
        Contains,
        NotContains,
        Between,
        NotBetween,
        InList,
        NotInList,
        IsEmpty,
        IsNotEmpty,
        LengthEquals,
        LengthAtLeast,
        LengthAtMost,
        Untouched,
        Touched,
    ];

    /// <summary>Verilen alana anlamlı işleçler. forUpdate, SET cümlesi için sınanır.</summary>
    public static IReadOnlyList<OperatorInfo> For(FieldInfo field, bool forUpdate = true)
    {
        // A null or empty code list falls through to the kind switch. For example, a Number field
        // with codes ["01","02"] gets Coded, while the same field without codes gets Number.
        var source = field.CodeList is { Count: > 0 } ? Coded
            : field.Kind switch
            {
                ValueKind.Text => Text,
                ValueKind.Number => Number,
                ValueKind.Date => Date,
                ValueKind.Boolean => Boolean,
                ValueKind.Guid => Guid,
                _ => Number,
            };

        // When forUpdate is true the shared static array itself is returned. Otherwise a fresh
        // filtered array is built on each call. IsValid always calls this with the default true.
        return forUpdate
            ? source
            : source.Where(o => o.Operator is not (CompareOperator.Changed or CompareOperator.NotChanged)).ToArray();
    }

    /// <summary>İşleç bu alan için anlamlı mı.</summary>
    public static bool IsValid(FieldInfo field, CompareOperator op)
        => For(field).Any(o => o.Operator == op);

    /// <summary>İşlecin adı, tipi.</summary>
    public static OperatorInfo Describe(CompareOperator op)
        => All.FirstOrDefault(o => o.Operator == op)
           ?? throw new ArgumentOutOfRangeException(nameof(op), op, "Tanımsız işleç.");
}
