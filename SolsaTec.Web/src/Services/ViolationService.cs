/*
 * Reads, counts and deletes rows of the Violations table. Each method opens its own short-lived
 * context from the factory, so calls share no tracked state. ReadAsync filters and pages rows
 * newest-first, then runs a second query to map each row's clause Id to its parent control rule.
 * The other methods count rows per clause Id or per calendar day, or bulk-delete rows. A null
 * company code applies no company filter.
 */
using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;

namespace SolsaTec.Web.Services;

/// <summary>
/// Kural motoru Violation (ihlal) kayitlarini UI'a tasir.
/// Kayitlar Violation tablosundan okunur.
/// </summary>
public sealed class ViolationService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public ViolationService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<ViolationEntry>> ReadAsync(
        string? companyCode = null,
        bool onlyErrors = false,
        int take = 200,
        DateTime? since = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var q = db.Violations.AsNoTracking().AsQueryable();
        if (companyCode != null)
            q = q.Where(v => v.CompanyCode == companyCode);
        if (onlyErrors)
            q = q.Where(v => v.Error != null);
        if (since != null)
        {
            var from = since.Value;
            q = q.Where(v => v.OccurredAt >= from);
        }

        // Id breaks ties between equal timestamps, so Take cuts a stable set of rows.
        var items = await q.OrderByDescending(v => v.OccurredAt)
                           .ThenByDescending(v => v.Id)
                           .Take(take)
                           .ToListAsync(ct);

        // RuleId (ControlRuleClause.Id) -> ControlRuleId map'i
        var clauses = items.Where(v => v.RuleId != null).Select(v => v.RuleId!.Value).Distinct().ToList();
        // Skips the second database round trip when no returned row has a RuleId. Only the clause
        // Ids from this page are looked up.
        Dictionary<Guid, Guid> harita = clauses.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.ControlRuleClauses
                .Where(c => clauses.Contains(c.Id))
                .Select(c => new { c.Id, c.ControlRuleId })
                .ToDictionaryAsync(x => x.Id, x => x.ControlRuleId, ct);

        // A row whose RuleId is null, or whose clause is not found in the lookup, gets a null
        // parent rule Id.
        return [.. items.Select(v => new ViolationEntry(v, v.RuleId is Guid r && harita.TryGetValue(r, out var parentId)
            ? (Guid?)parentId
            : null))];
    }

    public async Task<IReadOnlyDictionary<Guid, int>> RecentCountsAsync(
        string? companyCode = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var q = db.Violations.AsNoTracking().Where(v => v.RuleId != null);
        if (companyCode != null)
            q = q.Where(v => v.CompanyCode == companyCode);

        // Rows with a null RuleId are removed above, so Value always exists here. The count covers
        // every matching row, with no time window.
        return await q.GroupBy(v => v.RuleId!.Value)
                      .Select(g => new { RuleId = g.Key, Total = g.Count() })
                      .ToDictionaryAsync(x => x.RuleId, x => x.Total, ct);
    }

    /// <summary>
    /// Son N gun icin hatasiz ihlalleri gune gore sayar.
    /// Baslangic siniri UTC gun basidir.
    /// </summary>
    public async Task<IReadOnlyDictionary<DateTime, int>> CountByDayAsync(
        int days,
        string? companyCode = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // The window covers whole UTC days, today included. For example, with days = 7 on the
        // 10th, from is the 4th at 00:00, which spans the 4th through the 10th. Days with no rows
        // are absent from the result.
        var from = DateTime.UtcNow.Date.AddDays(-(days - 1));
        var q = db.Violations.AsNoTracking()
            .Where(v => v.Error == null && v.OccurredAt >= from);
        if (companyCode != null)
            q = q.Where(v => v.CompanyCode == companyCode);

        return await q.GroupBy(v => v.OccurredAt.Date)
            .Select(g => new { Gun = g.Key, Total = g.Count() })
            .ToDictionaryAsync(x => x.Gun, x => x.Total, ct);
    }

    public async Task<int> ClearAsync(string? companyCode = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync sends a single DELETE without loading entities and returns the number
        // of rows removed.
        if (companyCode == null)
            return await db.Violations.ExecuteDeleteAsync(ct);
        return await db.Violations.Where(v => v.CompanyCode == companyCode).ExecuteDeleteAsync(ct);
    }
}
