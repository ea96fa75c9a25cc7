using SolsaTec.Domain.Rules;

namespace SolsaTec.Web.Models;

/// <summary>Düzenleyicideki bir koşul satırı: alan, işleç ve metin olarak girilen değerler.</summary>
public sealed class EditorRow
{
    public string? FieldKey { get; set; }
    public CompareOperator Operator { get; set; }
    public string? Value1 { get; set; }
    public string? Value2 { get; set; }

    /// <summary>Liste işleçlerinde virgülle ayrılmış değerler.</summary>
    public string? List { get; set; }
}
