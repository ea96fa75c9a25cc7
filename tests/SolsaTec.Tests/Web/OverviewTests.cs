/*
 * Tests the dashboard, violation, upgrade and trigger-check services, plus several pages, over the
 * WebHost fixture. Store writes rows directly and the services read them back. Rule builds a
 * control with one clause in a given validation state, and Blocked builds a violation tied to a
 * clause id, a time and an optional error. The Mikro company databases cannot be reached, so the
 * upgrade and trigger tests check how that failure is reported, and the page tests wait for
 * loading to end before reading markup. The last test checks that a premium template is refused
 * without a licence.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Web.Components.Pages;
using SolsaTec.Web.Components.Shared;
using SolsaTec.Web.Services;

namespace SolsaTec.Tests.Web;

/// Overview, violations, upgrade, trigger check, controls list and templates over the program's own
/// services; each test stores its rows under its own company code, since the class shares one database.
public class OverviewTests(WebHost host) : IClassFixture<WebHost>
{
    /// <summary>
    /// Resolves from the host's root provider, not from a scope.
    /// </summary>
    private T Get<T>() where T : notnull => host.Services.GetRequiredService<T>();

    /// <summary>
    /// The name combines company, table and state, which makes it unique within a test and lets the
    /// page test find its row.
    /// </summary>
    private static ControlRule Rule(string company, string table, bool active, ValidationState state) => new()
    {
        CompanyCode = company, TableName = table, Name = $"{company} {table} {state}", IsActive = active,
        Clauses = [new ControlRuleClause { MessageTemplate = "m", Validation = state }],
    };

    /// <summary>
    /// The clause id goes into RuleId, and the violation service maps it back to its control.
    /// </summary>
    private static Violation Blocked(string company, Guid? clauseId, DateTime at, string? error = null) =>
        new() { CompanyCode = company, RuleId = clauseId, OccurredAt = at, Error = error };

    /// <summary>
    /// Accepts mixed entity types; AddRange tracks each row by its runtime type, and a single
    /// SaveChangesAsync writes them all.
    /// </summary>
    private async Task Store(params object[] rows)
    {
        await using var db = host.Db();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    private BunitContext Bunit()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices(); // Mud's services on bUnit's JS runtime, the rest from the program
        ctx.Services.AddFallbackServiceProvider(host.Services);
        var auth = ctx.AddAuthorization();
        auth.SetAuthorized("admin");
        auth.SetRoles("Manager");
        return ctx;
    }

    [Fact]
    public async Task Dashboard_counts_states_trend_tables_and_companies()
    {
        var running = Rule("D1", "STOKLAR", true, ValidationState.Validated);
        var today = DateTime.UtcNow;
        // Three rules and two violations, one today and one two days back, give (Running, Stopped,
        // Silent, BlockedToday, BlockedTotal) = (1, 1, 1, 1, 2).
        await Store(running, Rule("D1", "STOKLAR", false, ValidationState.Validated),
            Rule("D1", "CARI_HESAPLAR", true, ValidationState.Failed),
            new TablePause { CompanyCode = "D1", TableName = "STOKLAR" },
            Blocked("D1", running.Clauses.First().Id, today),
            Blocked("D1", running.Clauses.First().Id, today.AddDays(-2)));

        var data = await Get<DashboardService>().ReadAsync("D1");

        Assert.Equal((1, 1, 1, 1, 2), (data.Running, data.Stopped, data.Silent, data.BlockedToday, data.BlockedTotal));
        // Seven daily counts ending today: the violation from two days ago lands at index 4 and
        // today's at index 6.
        Assert.Equal([0, 0, 0, 0, 1, 0, 1], data.Trend);
        // Each entry reads name:controls:blocked:paused companies. STOKLAR has two rules, both
        // violations and the D1 pause; CARI_HESAPLAR has one rule, no blocks and no pause.
        Assert.Equal(["STOKLAR:2:2:D1", "CARI_HESAPLAR:1:0:"],
            data.Tables.Select(t => $"{t.TableName}:{t.Controls}:{t.Blocked}:{string.Join(",", t.PausedCompanies)}"));
        Assert.Equal(new CompanySummary("D1", "", 3, 1, 1, 0, 2), Assert.Single(data.Companies));
        Assert.Equal(2, data.Recent.Count);
        Assert.Empty(data.Failures);
    }

    [Fact]
    public async Task Violations_filter_by_company_errors_and_since_and_map_the_clause_to_its_control()
    {
        var rule = Rule("V1", "STOKLAR", true, ValidationState.Validated);
        var now = DateTime.UtcNow;
        var mapped = Blocked("V1", rule.Clauses.First().Id, now.AddHours(-1));
        var failed = Blocked("V1", Guid.NewGuid(), now.AddDays(-3), "bağlantı koptu");
        await Store(rule, mapped, failed, Blocked("V2", null, now));
        var service = Get<ViolationService>();

        var all = await service.ReadAsync("V1");
        // Rows come newest first. The failed row's clause id matches no stored clause, so its
        // ControlId is null, and the V2 row is excluded by company.
        Assert.Equal([(mapped.Id, (Guid?)rule.Id), (failed.Id, null)], all.Select(e => (e.Row.Id, e.ControlId)));
        // onlyErrors keeps only rows that have an Error; since keeps only the row from the last
        // day, which is the hour-old one.
        Assert.Equal(failed.Id, Assert.Single(await service.ReadAsync("V1", onlyErrors: true)).Row.Id);
        Assert.Equal(mapped.Id, Assert.Single(await service.ReadAsync("V1", since: now.AddDays(-1))).Row.Id);
    }

    [Fact]
    public async Task Count_by_day_counts_errorless_blocks_inside_the_window()
    {
        var today = DateTime.UtcNow;
        // For W1: two error-free blocks today and one yesterday. Today's row with an error, the
        // one from three days ago and the W2 row must not be counted.
        await Store(Blocked("W1", null, today), Blocked("W1", null, today), Blocked("W1", null, today.AddDays(-1)),
            Blocked("W1", null, today, "hata"), Blocked("W1", null, today.AddDays(-3)), Blocked("W2", null, today));

        var byDay = await Get<ViolationService>().CountByDayAsync(3, "W1");

        // With a window of 3, the day two days back has no blocks and is left out of the result,
        // so only yesterday with 1 and today with 2 remain.
        Assert.Equal([(today.Date.AddDays(-1), 1), (today.Date, 2)], byDay.OrderBy(d => d.Key).Select(d => (d.Key, d.Value)));
    }

    [Fact]
    public async Task Upgrade_inspection_reports_an_unreachable_company_database_with_its_error()
    {
        await Store(Rule("U1", "STOKLAR", true, ValidationState.Validated));

        var plan = await Get<UpgradeService>().InspectAsync();

        // The plan-level error stays null because the unreachable company database is reported on
        // the company entry, with no triggers and no work.
        Assert.Null(plan.Error);
        Assert.Empty(plan.PendingMigrations);
        var company = Assert.Single(plan.Companies, c => c.Code == "U1");
        Assert.False(string.IsNullOrWhiteSpace(company.Error));
        Assert.Empty(company.Triggers);
        Assert.Equal(0, company.Work);
    }

    [Fact]
    public async Task Upgrade_inspection_runs_under_the_development_scope_checks()
    {
        // The Development environment turns on the host's scope validation, so resolving a service
        // that captures a scoped dependency in the wrong lifetime would throw here.
        using var development = new WebHost { Settings = { ["environment"] = "Development" } };

        var plan = await development.Services.GetRequiredService<UpgradeService>().InspectAsync();

        Assert.Null(plan.Error);
    }

    [Fact]
    public async Task Trigger_check_reports_an_unreachable_pair_as_failed()
    {
        await Store(Rule("T1", "STOKLAR", true, ValidationState.Validated));

        var report = await Get<TriggerChecker>().RunAsync();

        // A failed entry starts with "company · table: " followed by the reason, and Issue returns
        // null, so an unreachable pair is not recorded as a trigger issue.
        Assert.Contains(report.Failed, f => f.StartsWith("T1 · STOKLAR: "));
        Assert.Null(report.Issue("T1", "STOKLAR"));
    }

    [Fact]
    public async Task Controls_page_lists_a_stored_rule_with_its_state()
    {
        var rule = Rule("P1", "STOKLAR", false, ValidationState.Validated);
        await Store(rule);
        await using var ctx = Bunit();

        var page = ctx.Render<Controls>();

        // Rows are read only after the progress bar has gone.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".mud-progress-linear")), TimeSpan.FromSeconds(30));
        var row = Assert.Single(page.FindAll(".fs-grid-row"), r => r.TextContent.Contains(rule.Name));
        // This inactive rule shows "Bekliyor" in its pill while its validation reads "Doğrulandı".
        Assert.Equal("Bekliyor", row.QuerySelector(".fs-pill")!.TextContent);
        Assert.Equal("Doğrulandı", row.QuerySelector(".fs-verify")!.TextContent);
        Assert.Contains("STOKLAR", row.TextContent);
    }

    [Fact]
    public async Task Overview_company_violations_and_upgrade_pages_open_with_the_mikro_server_unreachable()
    {
        await using var ctx = Bunit();
        ctx.Render<MudPopoverProvider>();

        // Renders each page in turn and waits until its h1 shows the title, so every page must
        // finish loading despite the failed Mikro calls.
        foreach (var (page, title) in new (Bunit.IRenderedComponent<Microsoft.AspNetCore.Components.IComponent>, string)[]
        {
            (ctx.Render<Dashboard>(), "Genel bakış"),
            (ctx.Render<CompanyView>(p => p.Add(c => c.Code, "C9")), "C9"),
            (ctx.Render<Violations>(), "Engellenen işlemler"),
            (ctx.Render<Upgrade>(), "Sürüm yükseltme"),
        })
            page.WaitForAssertion(() => Assert.Contains(title, page.Find("h1").TextContent), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task Template_picker_refuses_a_premium_template_without_a_licence_and_adds_nothing()
    {
        // Picks the first template in the catalog that is marked PremiumOnly.
        var premium = ControlTemplateCatalog.All.First(t => t.PremiumOnly);
        await using var ctx = Bunit();
        var provider = ctx.Render<MudDialogProvider>();
        var dialogs = ctx.Services.GetRequiredService<IDialogService>();
        await provider.InvokeAsync(() => dialogs.ShowAsync<TemplatePickerDialog>("", new DialogParameters<TemplatePickerDialog>
        {
            { d => d.Companies, new[] { new MikroCompany("L1", "Deneme") } },
            { d => d.InitialCompany, "L1" },
        }));

        // The company is set once the licence is read (the VKN read waits on the unreachable Mikro).
        provider.WaitForAssertion(() => Assert.False(provider.Find(".fs-tpl-group button").HasAttribute("disabled")),
            TimeSpan.FromSeconds(30));
        // The option's name starts with the template name, so StartsWith finds its row.
        provider.FindAll(".fs-opt-row").Single(r => r.QuerySelector(".fs-opt-name")!.TextContent.StartsWith(premium.Name)).Click();
        provider.FindAll("button").Single(b => b.TextContent.Trim() == "1 kontrol ekle").Click();

        // With no licence the note ends with the nothing-added summary, and no rule for L1 is
        // stored.
        provider.WaitForAssertion(() => Assert.EndsWith("Hiçbir kontrol eklenmedi.", provider.Find(".fs-note.warn").TextContent));
        await using var db = host.Db();
        Assert.False(await db.ControlRules.AnyAsync(r => r.CompanyCode == "L1"));
    }
}
