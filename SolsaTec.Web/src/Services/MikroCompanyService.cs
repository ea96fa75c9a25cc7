/*
 * Lists the Mikro databases recorded in the master database's VERI_TABANLARI table and reads table
 * catalogs from a chosen one. A company code becomes a database name through
 * MikroNaming.DatabaseName. ListTablesAsync and ReadTableAsync use that name to get a connection
 * from MikroConnectionProvider, then hand the work to a new MikroCatalogReader.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SolsaTec.Domain.Catalog;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Mikro;
using SolsaTec.Mikro.Catalog;

namespace SolsaTec.Web.Services;

/// <summary>Kurulumda kayıtlı bir Mikro veritabanı (firma + dönem).</summary>
public sealed record MikroCompany(string Code, string Name)
{
    public string DatabaseName => MikroNaming.DatabaseName(Code);

    /// <summary>
    /// Falls back to the bare code when the name is blank: code "01" with name "" gives "01", and
    /// with name "Main" gives "01 — Main".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} — {Name}";
}

/// <summary>
/// Mikro veritabanı seçenekleri — master'daki <c>VERI_TABANLARI</c> kayıtlarından (gizli olanlar hariç).
/// </summary>
public sealed class MikroCompanyService(MikroConnectionProvider connections)
{
    public async Task<IReadOnlyList<MikroCompany>> ListAsync(CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connections.MasterConnectionString);

        // A null hidden flag counts as visible, and ISNULL turns a missing name into an empty
        // string before trimming.
        const string sql = """
            SELECT LTRIM(RTRIM(DB_kod)) AS Code, LTRIM(RTRIM(ISNULL(DB_isim, N''))) AS Name
            FROM dbo.VERI_TABANLARI
            WHERE ISNULL(DB_gizli_fl, 0) = 0
            ORDER BY DB_kod;
            """;

        var rows = await connection.QueryAsync<(string Code, string Name)>(new CommandDefinition(sql, cancellationToken: ct));
        // The client-side null check and trim keep Name non-null even if the SQL cleanup is
        // changed.
        return rows.Select(r => new MikroCompany(r.Code, r.Name?.Trim() ?? "")).ToList();
    }

    /// <summary>Bir Mikro veritabanının tabloları (firma seçilince).</summary>
    public Task<IReadOnlyList<MikroTableSummary>> ListTablesAsync(string companyCode, CancellationToken ct = default)
    {
        // Each call builds its own reader over a connection for the derived database name, so
        // nothing is shared between calls.
        var reader = new MikroCatalogReader(connections.For(MikroNaming.DatabaseName(companyCode)));
        return reader.ListTablesAsync(ct);
    }

    public Task<TableInfo> ReadTableAsync(string companyCode, string tableName, CancellationToken ct = default)
    {
        var reader = new MikroCatalogReader(connections.For(MikroNaming.DatabaseName(companyCode)));
        return reader.ReadTableAsync(tableName, ct);
    }
}
