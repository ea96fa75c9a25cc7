using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Licensing;
using SolsaTec.Mikro;

namespace SolsaTec.Web.Licensing;

/// <summary>
/// Bu kurulumun lisansa bağlandığı kimlik: makine kimliği (MachineGuid) ve Mikro'daki şirketin
/// vergi numarası. Okunamayan değer null döner; yerine bir değer uydurulmaz.
/// </summary>
public sealed class InstallationIdentity(MikroConnectionProvider connections, ILogger<InstallationIdentity> log)
{
    /// <summary>Vergi numarası, firma kaydında.</summary>
    private const string VknSql = """
        SELECT TOP (1) LTRIM(RTRIM(fir_FVergiNo))
        FROM dbo.FIRMALAR
        WHERE LTRIM(RTRIM(ISNULL(fir_FVergiNo, N''))) <> N''
        ORDER BY fir_sirano;
        """;

    private readonly Lazy<string?> _machineHash = new(() => ReadMachineGuid() is { } guid ? MachineFingerprint.Compute(guid) : null);

    /// <summary>MachineGuid'in etiketli hash'i; okunamazsa null.</summary>
    public string? MachineHash => _machineHash.Value;

    /// <summary>Lisanslı şirketin vergi numarası (Mikro ana veritabanı); okunamazsa null.</summary>
    public async Task<string?> ReadVknAsync(CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqlConnection(connections.MasterConnectionString);
            var vkn = await connection.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(VknSql, cancellationToken: ct));
            return string.IsNullOrWhiteSpace(vkn) ? null : vkn;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or PlatformNotSupportedException)
        {
            log.LogWarning("Vergi numarası okunamadı: {Hata}", ex.Message);
            return null;
        }
    }

    /// <summary>Şirketin veritabanındaki firma kaydı bu vergi numarasını taşıyor mu?</summary>
    public async Task<bool> CompanyHasVknAsync(string companyCode, string vkn, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connections.For(MikroNaming.DatabaseName(companyCode)));
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM dbo.FIRMALAR WHERE LTRIM(RTRIM(fir_FVergiNo)) = @Vkn;",
            new { Vkn = vkn }, cancellationToken: ct)) > 0;
    }

    private static string? ReadMachineGuid() =>
        OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : null;
}
