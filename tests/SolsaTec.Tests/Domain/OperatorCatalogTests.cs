/*
 * Checks the operator catalog, which lists the compare operators offered for a field based on its
 * value kind and whether it has a non-empty code list. It also checks that IsValid agrees with
 * that list and that Describe builds sentences and refuses operators the catalog does not offer.
 * Expected operators are compared as space-joined names, so the catalog's order is part of what is
 * tested.
 */
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Tests.Domain;

public class OperatorCatalogTests
{
    /// <summary>
    /// Builds a plain column field in which only the value kind and the optional code list vary.
    /// Passing no codes leaves CodeList null.
    /// </summary>
    static FieldInfo Field(ValueKind kind, Dictionary<string, string>? codes = null) => new()
    {
        Key = "f", DisplayName = "Alan", Kind = kind, Source = FieldSource.Column, SqlExpression = "f", CodeList = codes,
    };

    [Theory]
    [InlineData(ValueKind.Text, false,
        "Equals NotEquals Like NotLike Contains NotContains InList NotInList IsEmpty IsNotEmpty LengthAtLeast LengthAtMost LengthEquals Untouched Touched")]
    [InlineData(ValueKind.Number, false,
        "Equals NotEquals Greater GreaterOrEqual Less LessOrEqual Between NotBetween InList NotInList IsEmpty IsNotEmpty Untouched Touched")]
    [InlineData(ValueKind.Date, false,
        "Equals NotEquals Greater GreaterOrEqual Less LessOrEqual Between NotBetween IsEmpty IsNotEmpty Untouched Touched")]
    [InlineData(ValueKind.Boolean, false, "Equals NotEquals Untouched Touched")]
    [InlineData(ValueKind.Guid, false, "Equals NotEquals IsEmpty IsNotEmpty Untouched Touched")]
    // Kod listesi olan alan, türü ne olursa olsun, sıralama ve uzunluk işleçlerini almaz.
    [InlineData(ValueKind.Number, true, "Equals NotEquals InList NotInList IsEmpty IsNotEmpty Untouched Touched")]
    [InlineData(ValueKind.Text, true, "Equals NotEquals InList NotInList IsEmpty IsNotEmpty Untouched Touched")]
    public void Offers_operators_per_kind_and_for_coded_fields(ValueKind kind, bool coded, string expected)
    {
        // A single entry is enough to mark the field as coded. What the entry contains does not
        // affect the operator list.
        var field = Field(kind, coded ? new Dictionary<string, string> { ["1"] = "Alıcı" } : null);

        Assert.Equal(expected, string.Join(' ', OperatorCatalog.For(field).Select(o => o.Operator)));
        // Passing forUpdate: false gives exactly the same list as calling For without it.
        Assert.Equal(expected, string.Join(' ', OperatorCatalog.For(field, forUpdate: false).Select(o => o.Operator)));
    }

    [Fact]
    public void Empty_code_list_falls_back_to_kind_and_IsValid_follows_For()
    {
        // An empty dictionary counts as no code list, so this Number field still offers Greater,
        // which a coded field would not.
        Assert.Contains(OperatorCatalog.For(Field(ValueKind.Number, new Dictionary<string, string>())), o => o.Operator == CompareOperator.Greater);
        // Date's list above has no InList, and IsValid rejects it in the same way.
        Assert.False(OperatorCatalog.IsValid(Field(ValueKind.Date), CompareOperator.InList));
        Assert.True(OperatorCatalog.IsValid(Field(ValueKind.Text), CompareOperator.LengthEquals));
        // LengthEquals is offered only for Text, so the same operator is valid for one kind and
        // invalid for the other.
        Assert.False(OperatorCatalog.IsValid(Field(ValueKind.Number), CompareOperator.LengthEquals));
    }

    /// <summary>
    /// Describe returns a descriptor whose own Describe renders a sentence from a display name and
    /// up to two values. A null second value for Between shows as an ellipsis.
    /// </summary>
    [Theory]
    [InlineData(CompareOperator.InList, "1, 2", null, "Tip şunlardan biri: 1, 2")]
    [InlineData(CompareOperator.Between, "1", null, "Tip 1 ile … arasında")]
    [InlineData(CompareOperator.LengthAtLeast, "4", null, "Tip en az 4 karakter")]
    public void Describe_writes_a_plain_sentence(CompareOperator op, string? v1, string? v2, string expected)
        => Assert.Equal(expected, OperatorCatalog.Describe(op).Describe("Tip", v1, v2));

    [Fact]
    public void Describe_refuses_operators_outside_the_catalog()
    {
        // LengthEquals expects a numeric value. NotInList reports a value count of -1 instead of a
        // fixed count.
        Assert.True(OperatorCatalog.Describe(CompareOperator.LengthEquals).NumericValue);
        Assert.Equal(-1, OperatorCatalog.Describe(CompareOperator.NotInList).ValueCount);
        // Changed appears in none of the per-kind lists above, and Describe throws for it instead
        // of returning a descriptor.
        Assert.Throws<ArgumentOutOfRangeException>(() => OperatorCatalog.Describe(CompareOperator.Changed));
    }
}
