/*
 * Builds a dashboard snapshot of control rules and their violations, optionally limited to one
 * company code. ReadAsync loads the rules with their clauses, merges per-clause violation counts
 * and a seven-day daily trend from ViolationService, and marks paused tables from
 * TablePauseService. It then groups the rules by table and by company, lists rules that need
 * attention, and fetches recent violations. StateOf derives each rule's overall state from its
 * clauses, and every summary uses it.
 */
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Mikro;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace SolsaTec.Web.Services;

public sealed class DashboardService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ViolationService _violations;
    private readonly TablePauseService _pauses;
    private const int TrendDays = 7;

    public DashboardService(IDbContextFactory<AppDbContext> dbFactory, MikroConnectionProvider connections,
        ViolationService violations, TablePauseService pauses)
    {
        _dbFactory = dbFactory;
        _violations = violations;
        _pauses = pauses;
    }

    // null companyCode = tüm kurallar; aksi halde yalnızca o firmanın kuralları.
    // Tüm sayımlar / satırlar bu kapsamda hesaplanır.
    public async Task<DashboardData> ReadAsync(string? companyCode = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var notes = new List<string>();
        // Clauses must be loaded eagerly, because StateOf and every blocked-count sum read
        // rule.Clauses in memory.
        var rules = await db.ControlRules.Include(r => r.Clauses)
            .Where(r => companyCode == null || r.CompanyCode == companyCode).ToListAsync(ct);

        // Koşul başına son ihlal sayıları.
        var perClause = new Dictionary<Guid, int>();

        // Trend: son TrendDays günün günlük ihlal sayıları.
        var trend = new int[TrendDays];
        var now = DateTime.UtcNow;
        var today = now.Date;
        // If loading violation counts fails, the error message goes to Failures and the dashboard
        // is still returned, with zero counts and an empty trend.
        try
        {
            foreach (var (clauseId, count) in await _violations.RecentCountsAsync(companyCode, ct))
                perClause[clauseId] = count;

            var byDay = await _violations.CountByDayAsync(TrendDays, companyCode, ct);
            foreach (var (blockedAt, count) in byDay)
            {
                // Maps each day to a trend slot, with today in the last slot: a count from
                // yesterday gives daysAgo 1 and idx 5. Days more than six days back, or dates
                // after today (negative daysAgo), fall outside 0..6 and are dropped.
                var daysAgo = (int)(today - blockedAt.Date).TotalDays;
                var idx = TrendDays - 1 - daysAgo; // son gün en sağda (indeks 6)
                if (idx >= 0 && idx < TrendDays) trend[idx] += count;
            }
        }
        catch (Exception ex)
        {
            notes.Add(ex.Message);
        }

        // The pause set is not filtered by company. It is only matched against the company codes
        // of the loaded rules, so pauses outside the scope never appear.
        var pausedTables = (await _pauses.ListPausedAsync(ct))
            .Select(p => (p.CompanyCode, p.TableName)).ToHashSet();

        // Blocked for a table is the sum of the violation counts of all clauses of all its rules.
        // Tables are sorted by that sum, then by rule count.
        var byTable = rules.GroupBy(r => r.TableName, StringComparer.Ordinal)
            .Select(g => new TableSummary(
                g.Key, g.Key, g.Count(),
                g.Sum(r => r.Clauses.Sum(c => perClause.GetValueOrDefault(c.Id))),
                CompanyCodes(g).ToList(),
                CompanyCodes(g).Where(kod => pausedTables.Contains((kod, g.Key))).ToList()))
            .OrderByDescending(t => t.Blocked).ThenByDescending(t => t.Controls).ToList();

        var byCompany = rules.GroupBy(r => r.CompanyCode, StringComparer.Ordinal)
            .Select(g => new CompanySummary(
                g.Key, "", g.Count(),
                g.Count(r => r.IsActive && StateOf(r) == ValidationState.Validated),
                g.Count(r => StateOf(r) == ValidationState.Failed),
                g.Count(r => StateOf(r) == ValidationState.Pending),
                g.Sum(r => r.Clauses.Sum(c => perClause.GetValueOrDefault(c.Id)))))
            .OrderByDescending(c => c.Blocked).ToList();

        // Lists every rule that is not validated. Active rules come first, and within each group
        // failed rules come before pending ones. The reason shown is taken from the first broken
        // clause, or is null if no clause is broken.
        var attention = rules
            .Where(r => StateOf(r) != ValidationState.Validated)
            .OrderByDescending(r => r.IsActive).ThenBy(r => StateOf(r) == ValidationState.Failed ? 0 : 1)
            .Select(r => new AttentionItem(
                r.Id, r.Name, r.TableName, r.CompanyCode, StateOf(r),
                r.Clauses.FirstOrDefault(c => c.IsBroken)?.BrokenReason))
            .ToList();

        var candidates = await _violations.ReadAsync(companyCode, false, 6, null, ct);

        // Stopped counts every inactive rule, and the active rules split into Running and Silent,
        // so the three counts always add up to the rule count.
        return new DashboardData(
            Running: rules.Count(r => r.IsActive && StateOf(r) == ValidationState.Validated),
            Stopped: rules.Count(r => !r.IsActive),
            Silent: rules.Count(r => r.IsActive && StateOf(r) != ValidationState.Validated),
            BlockedToday: trend[6],
            BlockedTotal: perClause.Values.Sum(),
            Trend: trend,
            Tables: byTable,
            Companies: byCompany,
            Attention: attention,
            Recent: candidates,
            Failures: notes);
    }

    private static IEnumerable<string> CompanyCodes(IEnumerable<ControlRule> rules) =>
        rules.Select(r => r.CompanyCode).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal);

    /// <summary>
    /// A rule with no clauses is pending, and one failed clause outweighs any pending ones. For
    /// example, clauses {Validated, Pending, Failed} give Failed.
    /// </summary>
    private static ValidationState StateOf(ControlRule rule)
    {
        if (rule.Clauses.Count == 0) return ValidationState.Pending;
        if (rule.Clauses.Any(c => c.Validation == ValidationState.Failed)) return ValidationState.Failed;
        if (rule.Clauses.Any(c => c.Validation == ValidationState.Pending)) return ValidationState.Pending;
        return ValidationState.Validated;
    }
}
