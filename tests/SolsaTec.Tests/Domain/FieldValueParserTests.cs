using System.Globalization;
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Tests.Domain;

public class FieldValueParserTests
{
    /// <summary>
    /// Integer field limited to 0..10, used by the integer and bounds theory.
    /// </summary>
    static readonly FieldInfo Quantity = new()
    {
        Key = "sto_miktar", DisplayName = "Miktar", Kind = ValueKind.Number, Source = FieldSource.Column,
        SqlExpression = "sto_miktar", IsInteger = true, MinValue = 0, MaxValue = 10,
    };

    /// <summary>
    /// Numbers use a dot for thousands and a comma for decimals. Dates are day first. GUIDs with
    /// braces or without dashes come back uppercase with dashes. Null text yields "".
    /// </summary>
    [Theory]
    [InlineData("1.500,23", ValueKind.Number, "1500.23")]
    [InlineData("-1.234.567", ValueKind.Number, "-1234567")]
    [InlineData("05.03.2024", ValueKind.Date, "2024-03-05T00:00")]
    [InlineData("05/03/2024", ValueKind.Date, "2024-03-05T00:00")]
    [InlineData("5.3.2024 14:30", ValueKind.Date, "2024-03-05T14:30")]
    [InlineData("2024-03-05T14:30:15", ValueKind.Date, "2024-03-05T14:30")]
    [InlineData("Evet", ValueKind.Boolean, "True")]
    [InlineData("HAYIR", ValueKind.Boolean, "False")]
    [InlineData("{3f2504e0-4f89-11d3-9a0c-0305e82c3301}", ValueKind.Guid, "3F2504E0-4F89-11D3-9A0C-0305E82C3301")]
    [InlineData("3f2504e04f8911d39a0c0305e82c3301", ValueKind.Guid, "3F2504E0-4F89-11D3-9A0C-0305E82C3301")]
    [InlineData(null, ValueKind.Text, "")]
    public void Parses_by_kind(string? text, ValueKind kind, string expected)
    {
        var parsed = FieldValueParser.Parse(text, kind);

        Assert.True(parsed.Ok, parsed.Error);
        // Dates are compared to the minute only, so seconds in the input are not checked. Other
        // values print in invariant culture, so 1500.23 uses a dot.
        var shown = parsed.Value is DateTime d
            ? d.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)
            : Convert.ToString(parsed.Value, CultureInfo.InvariantCulture);
        Assert.Equal(expected, shown);
    }

    /// <summary>
    /// US-style and misgrouped numbers are refused. Whitespace counts as empty. The echoed text is
    /// trimmed, " belki " becoming "belki".
    /// </summary>
    [Theory]
    [InlineData("1,500.23", ValueKind.Number, "Bu alan sayı olmalı — \"1,500.23\" okunamadı. Ondalık için virgül kullanın: 1500,23 ya da 1.500,23")]
    [InlineData("1.50,2", ValueKind.Number, "Bu alan sayı olmalı — \"1.50,2\" okunamadı. Ondalık için virgül kullanın: 1500,23 ya da 1.500,23")]
    [InlineData(" ", ValueKind.Number, "Bir değer girin.")]
    [InlineData("32.13.2024", ValueKind.Date, "Bu alan tarih olmalı — \"32.13.2024\" bir tarih değil.")]
    [InlineData(" belki ", ValueKind.Boolean, "Bu alan Evet/Hayır olmalı — \"belki\" anlaşılmadı.")]
    [InlineData("", ValueKind.Boolean, "Evet ya da Hayır seçin.")]
    [InlineData("12345", ValueKind.Guid, "Bu alan GUID ister: 00000000-0000-0000-0000-000000000000 biçiminde.")]
    public void Refuses_by_kind(string text, ValueKind kind, string error)
    {
        var parsed = FieldValueParser.Parse(text, kind);

        Assert.False(parsed.Ok);
        Assert.Equal(error, parsed.Error);
    }

    /// <summary>
    /// "7,0" passes as an integer because its fraction is zero. "10,5" reports the fraction error,
    /// not the upper bound. Length values use the "Karakter sayısı" wording when they cannot be
    /// read.
    /// </summary>
    [Theory]
    [InlineData("10", false, 10, null)]
    [InlineData("7,0", false, 7, null)]
    [InlineData("3,5", false, null, "Bu alan tam sayı — \"3,5\" ondalıklı. Küsurat girilemez.")]
    [InlineData("10,5", false, null, "Bu alan tam sayı — \"10,5\" ondalıklı. Küsurat girilemez.")]
    [InlineData("11", false, null, "Bu alan en fazla 10 olabilir — \"11\" büyük.")]
    [InlineData("-1", false, null, "Bu alan en az 0 olabilir — \"-1\" küçük.")]
    // Uzunluk değeri alanın sınırına değil 0..int.MaxValue aralığına bakar.
    [InlineData("42", true, 42, null)]
    [InlineData("-1", true, null, "Bu alan en az 0 olabilir — \"-1\" küçük.")]
    [InlineData("abc", true, null, "Karakter sayısı olmalı — \"abc\" okunamadı. Ondalık için virgül kullanın: 1500,23 ya da 1.500,23")]
    public void Integer_field_applies_fraction_and_bounds(string text, bool numeric, int? value, string? error)
    {
        var parsed = FieldValueParser.Parse(text, Quantity, numeric);

        // A null error here also asserts that valid input succeeds.
        Assert.Equal(error, parsed.Error);
        if (value is not null) Assert.Equal((decimal)value, parsed.Value);
    }

    /// <summary>
    /// 10,5 keeps its fraction through the kind overload. A field whose kind is Text gets no
    /// numeric bounds.
    /// </summary>
    [Fact]
    public void Kind_overload_has_no_integer_rule_or_bounds()
    {
        Assert.Equal(10.5m, FieldValueParser.Parse("10,5", ValueKind.Number).Value);
        Assert.Equal("abc", FieldValueParser.Parse("abc", Quantity with { Kind = ValueKind.Text }).Value);
    }

    /// <summary>
    /// Each text is already in the form Format produces, so formatting the parsed value gives the
    /// same string back; "1" stays "1".
    /// </summary>
    [Theory]
    [InlineData(ValueKind.Number, "1500,23")]
    [InlineData(ValueKind.Number, "-0,5")]
    [InlineData(ValueKind.Date, "05.03.2024")]
    [InlineData(ValueKind.Date, "05.03.2024 14:30")]
    [InlineData(ValueKind.Boolean, "1")]
    [InlineData(ValueKind.Guid, "3F2504E0-4F89-11D3-9A0C-0305E82C3301")]
    public void Format_reads_back_to_the_same_value(ValueKind kind, string text)
    {
        var parsed = FieldValueParser.Parse(text, kind);
        var formatted = FieldValueParser.Format(parsed.Value, kind);

        Assert.Equal(text, formatted);
        Assert.Equal(parsed.Value, FieldValueParser.Parse(formatted, kind).Value);
    }
}
