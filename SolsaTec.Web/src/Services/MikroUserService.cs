/*
 * Reads Mikro users and user groups (roles) from the master database. Each public method gets its
 * own connection from Open and disposes it when it finishes. UsersAsync can exclude users barred
 * from one company's database. RolesAsync folds the flat group-member join into one MikroRole per
 * group. Both queries leave out user numbers 1 and below.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SolsaTec.Infrastructure.Services;

namespace SolsaTec.Web.Services;

/// <summary>Mikro tarafındaki kullanıcı ve rol (grup) kaydı.</summary>
public sealed record MikroUser(int No, string Name, string LongName, bool Passive)
{
    /// <summary>Uzun ad (oturum adı), yoksa oturum adı.</summary>
    public string Label => string.IsNullOrWhiteSpace(LongName) ? Name : $"{LongName} ({Name})";
}

/// <summary>
/// UserNumbers holds distinct member numbers above 1; a group with no such members gets an empty
/// list.
/// </summary>
public sealed record MikroRole(int No, string Name, IReadOnlyList<int> UserNumbers);

/// <summary>
/// Mikro kullanıcı ve rolleri — master'daki tablolardan sorgular.
/// <para>
/// Rol = <c>KULLANICI_GRUPLARI</c> (<c>kg_no</c>/<c>kg_adi</c>); üyelik <c>GRUP_KULLANICILARI.gk_userno</c>.
/// </para>
/// </summary>
public sealed class MikroUserService(MikroConnectionProvider connections)
{
    /// <summary>
    /// The connection is returned closed; Dapper opens it for the query and closes it again.
    /// </summary>
    private SqlConnection Open() => new(connections.MasterConnectionString);

    /// <summary>
    /// Mikro kullanıcıları. <paramref name="companyCode"/> verilince o firma veritabanı
    /// yasaklı olan kullanıcılar listeye alınmaz.
    /// </summary>
    public async Task<IReadOnlyList<MikroUser>> UsersAsync(string? companyCode = null, CancellationToken ct = default)
    {
        await using var connection = Open();

        // When @Code is null the NOT EXISTS check is skipped and every user above number 1 is
        // returned. Otherwise a user is dropped if YASAKLI_VERITABANLARI has a row for them with
        // table number @TableNo whose record GUID matches the VERI_TABANLARI row with that trimmed
        // code. Rows sort on the raw passive flag first.
        const string sql = """
            SELECT k.User_no AS No, k.User_name AS Name, k.User_LongName AS LongName,
                   CAST(k.User_pasif AS bit) AS Passive
            FROM dbo.KULLANICILAR k
            WHERE k.User_no > 1
              AND (@Code IS NULL
               OR NOT EXISTS (
                    SELECT 1
                    FROM dbo.YASAKLI_VERITABANLARI y
                    JOIN dbo.VERI_TABANLARI v ON v.DB_Guid = y.yv_kayitid
                    WHERE y.yv_kullanicino = k.User_no
                      AND y.yv_tablono = @TableNo
                      AND LTRIM(RTRIM(v.DB_kod)) = @Code))
            ORDER BY k.User_pasif, k.User_LongName, k.User_name;
            """;

        var rows = await connection.QueryAsync<MikroUser>(new CommandDefinition(sql, new { Code = companyCode, TableNo = 1009 }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>Roller ve üye kullanıcı numaraları.</summary>
    public async Task<IReadOnlyList<MikroRole>> RolesAsync(CancellationToken ct = default)
    {
        await using var connection = Open();

        // The LEFT OUTER JOIN keeps a group with no qualifying members as one row with a null
        // UserNo.
        const string sql = """
            SELECT g.kg_no AS No, g.kg_adi AS Name, u.gk_userno AS UserNo
            FROM dbo.KULLANICI_GRUPLARI g
            -- Muaf kullanicilar uye sayisina da girmez; sayi "kac kisi etkilenir" demektir.
            LEFT OUTER JOIN dbo.GRUP_KULLANICILARI u ON u.gk_groupno = g.kg_no AND u.gk_userno > 1
            ORDER BY g.kg_adi;
            """;

        var rows = await connection.QueryAsync<(int No, string Name, int? UserNo)>(new CommandDefinition(sql, cancellationToken: ct));
        // Grouping on number and name merges the joined rows. Outer-join nulls are dropped and
        // Distinct removes repeated memberships, so rows (5, "A", null) yield role 5 with an empty
        // list. GroupBy keeps first-appearance order, so the SQL sort by name survives.
        return rows.GroupBy(r => (r.No, r.Name))
                   .Select(g => new MikroRole(g.Key.No, g.Key.Name,
                       [.. g.Where(r => r.UserNo is not null).Select(r => r.UserNo!.Value).Distinct()]))
                   .ToList();
    }
}
