/*
 * Reports and applies what a product upgrade needs: pending EF Core migrations on the application
 * database, plus extension views and triggers in each company's Mikro database. InspectAsync only
 * reads and builds an UpgradePlan. ApplyAsync runs migrations first and then redeploys every view
 * and the relevant triggers company by company. Both walk the same target list from TargetsAsync,
 * which merges the company catalog with the companies that have control rules. A failure reading
 * the application database ends the call early, while a failing company is recorded and the loop
 * moves on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Mikro;
using SolsaTec.Mikro.Deployment;

namespace SolsaTec.Web.Services;

/// <summary>
/// Ürün güncellemesinden sonra çalışma zamanı kendini toparlar: bekleyen migration'ları uygular ve her şirkette
/// görünümleri ve tetikleyicileri (kurallı tablolar ile mevcut tetikleyiciler için) yeniden basar.
/// </summary>
public sealed class UpgradeService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly MikroConnectionProvider _connections;
    private readonly MikroCompanyService _companies;
    private readonly IOptions<MikroOptions> _options;
    /// <summary>
    /// Passed unchanged to every MikroDeployer, together with the connection for the company's
    /// database.
    /// </summary>
    private readonly string _appDatabase;
    private readonly ILogger<UpgradeService> _logger;

    public UpgradeService(IDbContextFactory<AppDbContext> dbFactory, MikroConnectionProvider connections,
        MikroCompanyService companies, IOptions<MikroOptions> options, string appDatabase, ILogger<UpgradeService> logger)
    {
        _dbFactory = dbFactory; _connections = connections; _companies = companies; _options = options; _appDatabase = appDatabase; _logger = logger;
    }

    /// <summary>
    /// Evaluated each time a deployer is created, and passed to its constructor.
    /// </summary>
    bool RequireSession => _options.Value.RequireMikroSession;

    /// <summary>Çalışan uygulamanın sürümü.</summary>
    public static string AppVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "—";

    /// <summary>
    /// If the application database cannot be read, it returns zero applied migrations, no pending
    /// migrations and no companies, with the error text, so no company is inspected.
    /// </summary>
    public async System.Threading.Tasks.Task<UpgradePlan> InspectAsync(CancellationToken ct = default)
    {
        int applied; List<string> pending;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            applied = (await db.Database.GetAppliedMigrationsAsync(ct)).Count();
            pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        }
        catch (System.Exception ex) { return new UpgradePlan(AppVersion, 0, System.Array.Empty<string>(), System.Array.Empty<CompanyUpgrade>(), "Uygulama veritabanı okunamadı: " + ex.Message); }

        var companies = new List<CompanyUpgrade>();
        // Exceptions from TargetsAsync itself, such as a failed rule query, are not caught here
        // and reach the caller.
        foreach (var (code, name, tables) in await TargetsAsync(ct))
            try
            {
                var deployer = new MikroDeployer(_connections.For(MikroNaming.DatabaseName(code)), _appDatabase, RequireSession);
                var triggers = await deployer.ListTriggersAsync(ct);
                var existing = triggers.Select(t => t.TableName).ToHashSet(System.StringComparer.Ordinal);
                // Ruled tables are flagged with whether a trigger exists, and triggers on unruled
                // tables are flagged as extra. For example, rules {A,B} and triggers {B,C} give
                // A(no trigger), B(exists) and C(exists, extra), sorted ordinally.
                var triggerLines = tables.Select(t => new TriggerLine(t, existing.Contains(t), false))
                    .Concat(existing.Where(t => !tables.Contains(t)).Select(t => new TriggerLine(t, true, true)))
                    .OrderBy(t => t.Table, System.StringComparer.Ordinal).ToList();

                var views = await deployer.ListExtensionViewsAsync(ct);
                var viewLines = views.Select(v => new ViewLine(v.Table, v.Exists)).OrderBy(v => v.Table, System.StringComparer.Ordinal).ToList();

                // A null error marks a company that was read fully; on failure, the company still
                // appears with empty lists and the message.
                companies.Add(new CompanyUpgrade(code, name, triggerLines, viewLines, null));
            }
            catch (System.Exception ex) { companies.Add(new CompanyUpgrade(code, name, System.Array.Empty<TriggerLine>(), System.Array.Empty<ViewLine>(), ex.Message)); }

        return new UpgradePlan(AppVersion, applied, pending, companies, null);
    }

    public async System.Threading.Tasks.Task<UpgradeOutcome> ApplyAsync(CancellationToken ct = default)
    {
        var errors = new List<string>();
        int migration = 0, trigger = 0, view = 0;

        // 1) Uygulama veritabanı migration'ları (varsa).
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // Pending migrations are counted before MigrateAsync runs, because afterwards the list
            // would be empty; this count becomes the reported migration total.
            var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
            // Any failure in this block returns zero counts and one error, before any company is
            // touched.
            if (pending.Count > 0)
            {
                await db.Database.MigrateAsync(ct);
                migration = pending.Count;
                _logger.LogInformation("{Sayi} migration uygulandı.", migration);
            }
        }
        catch (System.Exception ex) { return new UpgradeOutcome(0, 0, 0, new[] { "Uygulama veritabanı: " + ex.Message }); }

        // 2) Her şirket: tüm görünümler ve tetikleyiciler yeniden basılır.
        foreach (var (code, _, tables) in await TargetsAsync(ct))
            try
            {
                var deployer = new MikroDeployer(_connections.For(MikroNaming.DatabaseName(code)), _appDatabase, RequireSession);

                // Ana ve yan görünümler her zaman yeniden basılır: kaynak koddaki alias/join düzeltmeleri ancak
                // böyle uygulanır.
                foreach (var definition in ExtensionViews.All)
                {
                    await deployer.DeployExtensionViewAsync(definition, ct);
                    view++;
                    _logger.LogInformation("Görünüm basıldı: {Sirket} · {Gorunum}", code, definition.Name);
                }

                // This is the ordinal union of ruled tables and tables that currently have a
                // trigger, so each table is deployed once. Triggers on tables without rules are
                // redeployed, not removed.
                var toDeploy = tables.Concat((await deployer.ListTriggersAsync(ct)).Select(t => t.TableName)).Distinct(System.StringComparer.Ordinal);
                foreach (var table in toDeploy)
                {
                    await deployer.DeployTriggerAsync(table, ct);
                    // Counters run across all companies. A company that fails partway keeps the
                    // counts for what it had already deployed.
                    trigger++;
                    _logger.LogInformation("Tetikleyici basıldı: {Sirket} · {Tablo}", code, table);
                }
            }
            catch (System.Exception ex) { errors.Add(code + ": " + ex.Message); _logger.LogError(ex, "Yükseltme başarısız: {Sirket}", code); }

        return new UpgradeOutcome(migration, trigger, view, errors);
    }

    /// <summary>Tüm şirketlerin (katalogdan okunabilenler ve kuralı olanlar) hangi kurallı tablolara sahip olduğunu çıkarır.</summary>
    private async System.Threading.Tasks.Task<List<(string code, string name, HashSet<string> tables)>> TargetsAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Distinct (company, table) pairs from the control rules are grouped into an ordinal map
        // from company code to its set of ruled tables.
        var byCompany = (await db.ControlRules.Select(r => new { r.CompanyCode, r.TableName }).Distinct().ToListAsync(ct))
            .GroupBy(k => k.CompanyCode, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(x => x.TableName).ToHashSet(System.StringComparer.Ordinal), System.StringComparer.Ordinal);

        List<(string Code, string Name)> all;
        try { all = (await _companies.ListAsync(ct)).Select(c => (c.Code, c.Name)).ToList(); }
        catch { all = byCompany.Keys.Select(k => (k, "")).ToList(); /* katalog okunamıyorsa yalnız kuralı olanlar */ }

        // Companies that have rules but are missing from the catalog are added with an empty name.
        foreach (var code in byCompany.Keys.Where(k => all.All(a => a.Code != k))) all.Add((code, ""));

        // The result is sorted by code. A company with no rules gets an empty table set, so only
        // its existing triggers and the views are handled.
        return all.OrderBy(a => a.Code, System.StringComparer.Ordinal)
            .Select(a => (a.Code, a.Name, byCompany.GetValueOrDefault(a.Code) ?? new HashSet<string>(System.StringComparer.Ordinal)))
            .ToList();
    }
}
