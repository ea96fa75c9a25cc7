namespace SolsaTec.Mikro.Deployment;

/// <summary>
/// The set of <c>Quanolor_&lt;TABLE&gt;</c> extension views that can be deployed.
///
/// Extend this list when adding a new Mikro table reference to formulas.
/// </summary>
public static class ExtensionViews
{
    /// <summary>
    /// Table is the exact ERP table name. For() matches it ordinally, so its case must match what
    /// callers pass.
    /// </summary>
    public static IReadOnlyList<ExtensionViewDefinition> All { get; } =
    [
        new(
            Table: "STOK_HAREKETLERI",
            Select: """
                SELECT
                    sth_Guid,
                    dbo.fn_DepodakiMiktarSonDurum(sth_stok_kod, sth_giris_depo_no) AS [Giriş Depo Miktarı],
                    dbo.fn_DepodakiMiktarSonDurum(sth_stok_kod, sth_cikis_depo_no) AS [Çıkış Depo Miktarı],
                    dbo.fn_DepoIsmi(sth_giris_depo_no) AS [Giriş Depo İsmi],
                    dbo.fn_DepoIsmi(sth_cikis_depo_no) AS [Çıkış Depo İsmi]
                FROM dbo.STOK_HAREKETLERI WITH (NOLOCK)
                """),
    ];

    /// <summary>
    /// Returns null for a table with no view defined here.
    /// </summary>
    public static ExtensionViewDefinition? For(string table) =>
        All.FirstOrDefault(v => string.Equals(v.Table, table, StringComparison.Ordinal));
}
