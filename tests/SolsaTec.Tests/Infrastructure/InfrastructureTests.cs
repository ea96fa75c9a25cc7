/*
 * Runs the infrastructure services against an in-memory SQLite application database and checks the
 * CompiledRules rows they change. The services covered are table pausing, rule activation and
 * deletion, and the health check. The external database connection points at an unreachable
 * server, so the health check sees every clause fail. A final test compiles every built-in control
 * template against a table built from the fields its conditions use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Compilation;
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using CompiledRow = SolsaTec.Infrastructure.Entities.CompiledRule;

namespace SolsaTec.Tests.Infrastructure;

public class InfrastructureTests : IDisposable
{
    /// <summary>
    /// A new database per test instance, so each test starts from an empty schema.
    /// </summary>
    private readonly SqliteAppDb _app = new();

    public void Dispose() => _app.Dispose();

    /// Nothing listens on port 1, so every Mikro connection fails at once.
    private ControlRuleService Rules() => new(_app, new MikroConnectionProvider(Options.Create(new MikroOptions
        { Server = "127.0.0.1,1", IntegratedSecurity = false, UserId = "sa", Password = "x", ConnectTimeoutSeconds = 1 })), "SolsaTec");

    /// <summary>
    /// The database name is built from the company code. Rows start active and validated, so any
    /// difference a test sees comes from the service.
    /// </summary>
    private static CompiledRow Compiled(Guid id, string company, string table) => new()
        { Id = id, DatabaseName = "MikroDesktop_" + company, CompanyCode = company, TableName = table, IsActive = true, IsValidated = true };

    /// Stores the template's rule with one active compiled row per clause, plus an unrelated row.
    private async Task<ControlRule> SeedAsync(string templateKey)
    {
        // Builds the named template for company AA. Its clause ids are reused as the compiled
        // rows' ids, which is how the services find a rule's rows.
        var rule = ControlTemplateCatalog.All.Single(t => t.Key == templateKey).Build("AA");
        await using var db = _app.CreateDbContext();
        db.ControlRules.Add(rule);
        db.CompiledRules.AddRange(rule.Clauses.Select(c => Compiled(c.Id, "AA", rule.TableName)));
        // An unrelated row for the same company and table, which every operation on the rule must
        // leave alone.
        db.CompiledRules.Add(Compiled(Guid.NewGuid(), "AA", rule.TableName));
        await db.SaveChangesAsync();
        return rule;
    }

    private async Task<List<CompiledRow>> CompiledAsync()
    {
        await using var db = _app.CreateDbContext();
        return await db.CompiledRules.ToListAsync();
    }

    [Fact]
    public async Task Pausing_a_table_flags_only_that_company_and_table_and_resuming_clears_it()
    {
        await using (var db = _app.CreateDbContext())
        {
            // Three rows that differ in company or table, so pausing can be shown to affect only
            // one of them.
            db.CompiledRules.AddRange(Compiled(Guid.NewGuid(), "AA", "STOKLAR"), Compiled(Guid.NewGuid(), "AA", "CARI_HESAPLAR"),
                Compiled(Guid.NewGuid(), "BB", "STOKLAR"));
            await db.SaveChangesAsync();
        }
        var pauses = new TablePauseService(_app);

        // SetPausedAsync returns true when it changes the state and false when the table is
        // already in the requested state.
        Assert.True(await pauses.SetPausedAsync("AA", "STOKLAR", true, "admin", "sayım"));
        Assert.False(await pauses.SetPausedAsync("AA", "STOKLAR", true));
        var paused = Assert.Single(await CompiledAsync(), c => c.TablePaused);
        Assert.Equal(("MikroDesktop_AA", "STOKLAR"), (paused.DatabaseName, paused.TableName));

        Assert.True(await pauses.SetPausedAsync("AA", "STOKLAR", false));
        Assert.False(await pauses.SetPausedAsync("AA", "STOKLAR", false));
        Assert.DoesNotContain(await CompiledAsync(), c => c.TablePaused);
    }

    [Fact]
    public async Task SetActive_and_Delete_reach_the_rules_compiled_rows_only()
    {
        var rule = await SeedAsync("cari.iletisim");
        var clauseIds = rule.Clauses.Select(c => c.Id).ToHashSet();
        var service = Rules();

        await service.SetActiveAsync(rule.Id, false);
        // Deactivating the rule turns off its own compiled rows, while the unrelated row stays
        // active.
        Assert.All(await CompiledAsync(), c => Assert.Equal(!clauseIds.Contains(c.Id), c.IsActive));

        await service.DeleteAsync(rule.Id);
        await using var db = _app.CreateDbContext();
        Assert.False(await db.ControlRules.AnyAsync());
        Assert.False(await db.ControlRuleClauses.AnyAsync());
        Assert.DoesNotContain(await db.CompiledRules.ToListAsync(), c => clauseIds.Contains(c.Id));
        // After delete, only the unrelated row remains.
        Assert.Equal(1, await db.CompiledRules.CountAsync());
    }

    [Fact]
    public async Task Health_check_with_unreachable_Mikro_fails_the_clauses_and_stops_the_rule()
    {
        await SeedAsync("cari.iletisim");

        var report = await Rules().RunHealthCheckAsync("AA");

        // One control with two broken clauses counts as one broken control.
        Assert.Equal((1, 1, 2), (report.Checked, report.Broken, report.Issues.Count));
        await using var db = _app.CreateDbContext();
        var stored = await db.ControlRules.Include(r => r.Clauses).SingleAsync();
        // The failed clauses also deactivate the rule itself.
        Assert.False(stored.IsActive);
        Assert.All(stored.Clauses, c => Assert.Equal((ValidationState.Failed, true), (c.Validation, c.IsBroken)));
        Assert.All(report.Issues, i => Assert.False(string.IsNullOrWhiteSpace(i.Error)));
        // Each issue's error is stored as BrokenReason on its clause, in clause sort order.
        Assert.Equal(report.Issues.Select(i => i.Error), stored.Clauses.OrderBy(c => c.SortOrder).Select(c => c.BrokenReason));
        // The trigger reads only CompiledRules, so the stopped rule's rows must stop too.
        var clauseIds = stored.Clauses.Select(c => c.Id).ToList();
        Assert.DoesNotContain(await db.CompiledRules.Where(c => clauseIds.Contains(c.Id)).ToListAsync(), c => c.IsActive);
    }

    [Fact]
    public void Every_template_compiles_against_a_table_holding_its_fields()
    {
        var failures = new List<string>();
        foreach (var template in ControlTemplateCatalog.All)
        {
            var rule = template.Build("AA");
            // Gathers the condition leaves of every clause assertion plus the rule's shared scope,
            // deserialized from their stored JSON.
            var leaves = rule.Clauses.Select(c => c.AssertionJson).Append(rule.ScopeJson)
                .SelectMany(j => Leaves(ControlRuleService.Deserialize(j))).ToList();
            // Each distinct field key becomes a text column, with ordinals in order of first
            // appearance. A field becomes a number only when some leaf compares it with Greater.
            // The first leaf's field serves as the record label.
            var table = new TableInfo
            {
                Name = template.Table, DisplayName = template.Table, IdentityColumn = "guid", RecordLabelExpression = leaves[0].FieldKey,
                Fields = leaves.GroupBy(l => l.FieldKey).Select((g, i) => new FieldInfo
                {
                    Key = g.Key, DisplayName = g.Key, Source = FieldSource.Column, SqlExpression = g.Key, Ordinal = i + 1,
                    Kind = g.Any(l => l.Operator == CompareOperator.Greater) ? ValueKind.Number : ValueKind.Text,
                }).ToDictionary(f => f.Key),
            };
            foreach (var clause in rule.Clauses)
            {
                // Failures are collected instead of thrown, so one run reports every template that
                // does not compile.
                try { Assert.NotEmpty(new RuleCompiler().Compile(ControlRuleService.ToDefinition(rule, clause), table).ViolationPredicate); }
                catch (Exception ex) { failures.Add($"{template.Key}: {ex.Message}"); }
            }
        }
        Assert.Empty(failures);
    }

    /// <summary>
    /// Flattens a condition tree into its leaves. A null node yields none.
    /// </summary>
    private static IEnumerable<ConditionLeaf> Leaves(ConditionNode? node) => node switch
    {
        ConditionGroup g => g.Children.SelectMany(Leaves),
        ConditionLeaf l => [l],
        _ => [],
    };
}
