using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Mikro;
using SolsaTec.Mikro.Deployment;

namespace SolsaTec.Web.Services;

/// <summary>Tetikleyici denetiminin özeti.</summary>
public sealed record TriggerReport(
    DateTime CheckedAt,
    int Checked,
    IReadOnlyList<TriggerIssue> Issues,
    IReadOnlyList<string> Failed)
{
    /// <summary>Bir <c>(firma, tablo)</c> için sorun — yoksa <c>null</c>.</summary>
    public TriggerIssue? Issue(string companyCode, string tableName) =>
        Issues.FirstOrDefault(i => i.CompanyCode == companyCode && i.TableName == tableName);
}

/// <summary>
/// Denetimin bir tablodaki sorunu. <see cref="Missing"/> = kayıt izleyicisi yok;
/// öbürü = var ama güncel değil.
/// </summary>
public sealed record TriggerIssue(string CompanyCode, string TableName, bool Missing, string Reason)
{
    /// <summary>Genel bakış listesinde gösterilen açıklama.</summary>
    public string Description => Missing
        ? $"{Reason} — kontrolü açıp kaydedin"
        : $"{Reason} — Sürüm yükseltme sayfasından güncelleyin";
}

/// <summary>
/// Her kural içeren <c>(firma, tablo)</c> için Mikro'nun tetikleyici listesini okur ve
/// kaydın izlemesi gerekeni (<see cref="MikroDeployer.GetTriggerStateAsync"/>) karşılaştırır.
/// </summary>
/// <remarks>
/// <para>
/// Denetimin sonucu önbelleklenir: <see cref="EnsureRecentAsync"/> yeterince yeni bir sonuç
/// varsa onu döndürür.
/// </para>
/// </remarks>
public sealed class TriggerChecker
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly MikroConnectionProvider _connections;
    private readonly Microsoft.Extensions.Options.IOptions<MikroOptions> _options;
    private readonly string _appDatabase;
    private readonly ILogger<TriggerChecker> _logger;

    public TriggerChecker(
        IDbContextFactory<AppDbContext> dbFactory, MikroConnectionProvider connections,
        Microsoft.Extensions.Options.IOptions<MikroOptions> options, string appDatabase,
        ILogger<TriggerChecker> logger)
    {
        _dbFactory = dbFactory;
        _connections = connections;
        _options = options;
        _appDatabase = appDatabase;
        _logger = logger;
    }

    /// <summary>En son denetimin sonucu (henüz yapılmadıysa <c>null</c>).</summary>
    public TriggerReport? Last { get; private set; }

    /// <summary><paramref name="maxAge"/> içinde denetim yapılmışsa onu, yoksa yenisini döndürür.</summary>
    public async Task<TriggerReport> EnsureRecentAsync(
        TimeSpan maxAge, CancellationToken ct = default)
    {
        // Serves the previous result only while it is younger than maxAge; both sides are UTC, so
        // the age is not skewed by local time. A zero or negative maxAge always forces a fresh
        // run.
        if (Last is { } cached && DateTime.UtcNow - cached.CheckedAt < maxAge)
        {
            return cached;
        }

        try
        {
            return await RunAsync(ct);
        }
        catch (Exception ex)
        {
            // Denetimin kendisi düşerse genel bakış boş (sağlıklı) gözükür — en azından bildirelim.
            _logger.LogWarning(ex, "Tetikleyici denetimi yapılamadı.");
            // On failure the last good report is kept as is, so the error itself is not shown;
            // only when no report exists yet is one built with Checked 0 and the message as the
            // single failure.
            return Last ?? new TriggerReport(
                DateTime.UtcNow, 0, [], [ex.Message]);
        }
    }

    public async Task<TriggerReport> RunAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Distinct collapses rules that share a company and table, so each trigger is inspected
        // once however many clauses point at it. A rule with no clause yields no pair.
        var pairs = await db.ControlRules
            .Where(r => r.IsActive && r.Clauses.Any())
            .Select(r => new { r.CompanyCode, r.TableName })
            .Distinct()
            .ToListAsync(ct);

        var issues = new List<TriggerIssue>();
        var failed = new List<string>();

        foreach (var pair in pairs)
        {
            try
            {
                // A new deployer per pair, because each company code maps to its own database
                // connection.
                var dep = new MikroDeployer(
                    _connections.For(MikroNaming.DatabaseName(pair.CompanyCode)),
                    _appDatabase, _options.Value.RequireMikroSession);
                var state = await dep.GetTriggerStateAsync(pair.TableName, ct);
                if (state.IsCurrent)
                {
                    continue;
                }

                // Missing is true only when the trigger does not exist; an existing but outdated
                // trigger is reported with Missing false.
                issues.Add(new TriggerIssue(
                    pair.CompanyCode, pair.TableName, !state.Exists,
                    state.Reason ?? "Kayıt izleyici güncel değil"));
            }
            catch (Exception ex)
            {
                // A failing pair is recorded and the loop goes on, so one unreachable database
                // does not hide the results of the others.
                failed.Add($"{pair.CompanyCode} · {pair.TableName}: {ex.Message}");
            }
        }

        // Only missing triggers are logged, since their rules stop working; outdated ones appear
        // only in the report.
        foreach (var i in issues.Where(i => i.Missing))
        {
            _logger.LogWarning("Kayıt izleyici yok: {Company} · {Table}. O tablonun kuralları çalışmıyor.",
                i.CompanyCode, i.TableName);
        }
        foreach (var f in failed)
        {
            _logger.LogError("Kayıt izleyici kontrol edilemedi: {Error}", f);
        }

        // Checked counts every pair, including those that failed or had issues.
        return Last = new TriggerReport(DateTime.UtcNow, pairs.Count, issues, failed);
    }
}
