/*
 * Keeps control rules and their clauses in the app database and validates each clause against the
 * company's Mikro database through RuleDeploymentService. It also keeps one compiled-rule row per
 * clause, sharing the clause's Id, in step with the rule. SaveAsync and RunHealthCheckAsync
 * validate clauses, record broken state, write or remove compiled rows, and let any failing clause
 * deactivate the whole rule. SetActiveAsync and DeleteAsync apply rule changes to the compiled
 * rows with bulk statements. ValidateAsync and BuildScriptAsync only compile and never persist.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Mikro;
using SolsaTec.Mikro.Rules;

namespace SolsaTec.Infrastructure.Services;

/// <summary>
/// Kontrol kuralı kaydı, doğrulama ve derlenmiş tablo güncellemesi. Tetik kaydedilirken yoksa kurulur;
/// kural maddeleri derlenmiş karar tablosuna yazılır.
/// </summary>
public sealed class ControlRuleService
{
    /// <summary>
    /// Compact JSON settings shared by Serialize and Deserialize, used for the stored ScopeJson and
    /// AssertionJson.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly IMikroConnectionProvider connections;
    /// <summary>
    /// The appDatabase and requireMikroSession values are passed unchanged to every
    /// RuleDeploymentService this class creates.
    /// </summary>
    private readonly string appDatabase;
    private readonly bool requireMikroSession;

    public ControlRuleService(IDbContextFactory<AppDbContext> dbFactory, IMikroConnectionProvider connections,
        string appDatabase, bool requireMikroSession = true)
    {
        this.dbFactory = dbFactory;
        this.connections = connections;
        this.appDatabase = appDatabase;
        this.requireMikroSession = requireMikroSession;
    }

    /// <summary>
    /// Deserialize returns null for null, empty or whitespace input, so a rule with no ScopeJson
    /// yields a definition with a null Scope.
    /// </summary>
    public static string Serialize(ConditionGroup group) => JsonSerializer.Serialize(group, Json);
    public static ConditionGroup? Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<ConditionGroup>(json, Json);

    /// <summary>Kayıtlı kuralın bir maddesini dağıtım tanımına çeviren tek nokta.</summary>
    public static RuleDefinition ToDefinition(ControlRule rule, ControlRuleClause clause) => new()
    {
        Name = ClauseName(rule, clause),
        TableName = rule.TableName,
        Operations = clause.Operations,
        Scope = Deserialize(rule.ScopeJson),
        Assertion = Deserialize(clause.AssertionJson),
        Mode = clause.Mode,
        MessageTemplate = clause.MessageTemplate,
        UserScope = rule.UserScope,
        UserNumbers = Split(rule.UserNumbersCsv).Select(int.Parse).ToList(),
        RoleNumbers = Split(rule.RoleNumbersCsv).Select(int.Parse).ToList(),
        IgnoredFieldsOnUpdate = Split(rule.IgnoredFieldsCsv).ToList(),
    };

    /// <summary>Tek maddeli kuralda kuralın adı; birden çok maddede ad · sıra.</summary>
    private static string ClauseName(ControlRule rule, ControlRuleClause clause)
        => rule.Clauses.Count > 1 ? $"{rule.Name} · {clause.SortOrder + 1}" : rule.Name;

    /// <summary>
    /// Empty entries are dropped and the rest trimmed: " 3, ,5 " yields "3" and "5"; null or
    /// whitespace yields an empty sequence.
    /// </summary>
    public static IEnumerable<string> Split(string? csv)
        => string.IsNullOrWhiteSpace(csv) ? [] : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Maddelerin her birini ayrı ayrı test eder — hangisinin bozuk olduğu görünsün diye.</summary>
    public async Task<IReadOnlyList<ClauseResult>> ValidateAsync(ControlRule candidate, CancellationToken ct = default)
    {
        // The connection is chosen by the candidate's company code, and nothing here touches the
        // app database.
        var service = new RuleDeploymentService(connections.For(MikroNaming.DatabaseName(candidate.CompanyCode)), appDatabase, requireMikroSession);
        var results = new List<ClauseResult>();
        foreach (var clause in candidate.Clauses.OrderBy(c => c.SortOrder))
        {
            var result = await service.ValidateOnlyAsync(ToDefinition(candidate, clause), ct);
            // The clause Id and SortOrder are returned with each result so the caller can match
            // errors to clauses; ElapsedMs is null when no Validation was produced.
            results.Add(new ClauseResult(clause.Id, clause.SortOrder, result.Success, result.Error, result.Validation?.ElapsedMs));
        }
        return results;
    }

    public async Task<SaveRuleResult> SaveAsync(ControlRule rule, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // This check runs before any database work, so an empty rule changes nothing.
        if (rule.Clauses.Count == 0)
            throw new InvalidOperationException("Kontrolde en az bir madde olmalı.");

        var databaseName = MikroNaming.DatabaseName(rule.CompanyCode);
        var service = new RuleDeploymentService(connections.For(databaseName), appDatabase, requireMikroSession);
        // The table's paused state is read once and copied into every compiled row written for
        // this save.
        var paused = await TablePauseService.IsPausedAsync(db, rule.CompanyCode, rule.TableName, ct);

        var target = await db.ControlRules.Include(r => r.Clauses).FirstOrDefaultAsync(r => r.Id == rule.Id, ct);
        // An unknown Id creates a new rule, and CreatedAt is set only in that case.
        if (target is null) { target = new ControlRule { Id = rule.Id, CreatedAt = DateTime.UtcNow }; db.ControlRules.Add(target); }

        target.Name = rule.Name;
        target.CompanyCode = rule.CompanyCode;
        target.TableName = rule.TableName;
        target.ScopeJson = rule.ScopeJson;
        target.UserScope = rule.UserScope;
        target.UserNumbersCsv = rule.UserNumbersCsv;
        target.RoleNumbersCsv = rule.RoleNumbersCsv;
        target.IgnoredFieldsCsv = rule.IgnoredFieldsCsv;
        // The incoming IsActive is kept unless a failing clause below turns it off.
        target.IsActive = rule.IsActive;
        target.AppliesWithoutMikroSession = rule.AppliesWithoutMikroSession;
        target.AppliesToSystemUser = rule.AppliesToSystemUser;
        target.UpdatedAt = DateTime.UtcNow;

        // Listeden çıkan maddeler kendi derlenmiş satırlarıyla birlikte gider.
        var keptIds = rule.Clauses.Select(c => c.Id).ToHashSet();
        // ToList takes a snapshot because the loop removes items from the same collection it is
        // filtering.
        foreach (var gone in target.Clauses.Where(c => !keptIds.Contains(c.Id)).ToList())
        {
            target.Clauses.Remove(gone);
            db.Remove(gone);
            // Compiled rows use the clause Id as their key, so the removed clause's row is deleted
            // by that Id.
            await DeleteCompiledAsync(db, gone.Id, ct);
        }

        // The trigger is ensured before any clause is validated, even if every clause then fails.
        // Whether it was created is returned in the result.
        var triggerCreated = await service.EnsureTriggerAsync(rule.TableName, ct);

        var results = new List<ClauseResult>();
        foreach (var clause in rule.Clauses.OrderBy(c => c.SortOrder))
        {
            // The definition is built from the incoming rule, so names come from the incoming
            // clause count, not from the stored one.
            var result = await service.ValidateOnlyAsync(ToDefinition(rule, clause), ct);
            var targetClause = target.Clauses.FirstOrDefault(c => c.Id == clause.Id);
            // A new clause is added both to the rule's collection and to the DbSet so it is
            // inserted on save.
            if (targetClause is null) { targetClause = new ControlRuleClause { Id = clause.Id, ControlRuleId = target.Id }; target.Clauses.Add(targetClause); db.ControlRuleClauses.Add(targetClause); }

            targetClause.SortOrder = clause.SortOrder;
            targetClause.Operations = clause.Operations;
            targetClause.AssertionJson = clause.AssertionJson;
            targetClause.Mode = clause.Mode;
            targetClause.MessageTemplate = clause.MessageTemplate;
            targetClause.LastCheckedAt = DateTime.UtcNow;
            targetClause.IsBroken = !result.Success;
            targetClause.BrokenReason = result.Error;
            targetClause.Validation = result.Success ? ValidationState.Validated : ValidationState.Failed;
            // A failing clause switches the rule off, and nothing later in the loop switches it
            // back on.
            if (!result.Success) target.IsActive = false;
            targetClause.LastElapsedMs = result.Validation?.ElapsedMs;

            // WriteCompiledAsync copies the incoming rule.IsActive. If clause 1 passes and clause
            // 2 fails, clause 1's row is written active and is corrected by the loop below.
            await WriteCompiledAsync(db, databaseName, rule, clause, targetClause, result, paused, ct);
            results.Add(new ClauseResult(clause.Id, clause.SortOrder, result.Success, result.Error, result.Validation?.ElapsedMs));
        }

        // Bozuk bir madde kuralı pasifleştirmiş olabilir; derlenmiş satırların etkinliği kuralın son durumuna eşitlenir.
        foreach (var compiledRule in db.ChangeTracker.Entries<CompiledRule>().Select(e => e.Entity)
                     .Where(c => keptIds.Contains(c.Id)))
            compiledRule.IsActive = target.IsActive;

        // All tracked changes from this save are written together. The trigger created above was
        // already made on the company database and is not part of this save.
        await db.SaveChangesAsync(ct);
        // Success is true only when every clause passed; the empty-clause case never gets here
        // because of the check above.
        return new SaveRuleResult(results.All(s => s.Success), results, triggerCreated);
    }

    private static async Task WriteCompiledAsync(AppDbContext db, string databaseName, ControlRule rule,
        ControlRuleClause clause, ControlRuleClause targetClause, RuleDeploymentResult result, bool tablePaused, CancellationToken ct)
    {
        // Compiled rows are looked up by clause Id, the same key used when creating them below.
        var compiled = await db.CompiledRules.FirstOrDefaultAsync(c => c.Id == clause.Id, ct);
        // A failed or uncompiled clause loses any existing compiled row, so rows written here are
        // always marked IsValidated.
        if (!result.Success || result.Compiled is null) { if (compiled is not null) db.CompiledRules.Remove(compiled); return; }

        if (compiled is null) { compiled = new CompiledRule { Id = clause.Id }; db.CompiledRules.Add(compiled); }

        compiled.DatabaseName = databaseName;
        compiled.CompanyCode = rule.CompanyCode;
        compiled.TableName = rule.TableName;
        // The name uses the stored clause's SortOrder and the clause count of the rule passed in.
        compiled.Name = ClauseName(rule, targetClause);
        compiled.IsActive = rule.IsActive;
        compiled.IsValidated = true;
        compiled.AppliesWithoutMikroSession = rule.AppliesWithoutMikroSession;
        compiled.AppliesToSystemUser = rule.AppliesToSystemUser;
        compiled.TablePaused = tablePaused;
        // The flags are read from the Operations bitmask: Insert|Update gives OnInsert and
        // OnUpdate true and OnDelete false.
        compiled.OnInsert = clause.Operations.HasFlag(RuleOperations.Insert);
        compiled.OnUpdate = clause.Operations.HasFlag(RuleOperations.Update);
        compiled.OnDelete = clause.Operations.HasFlag(RuleOperations.Delete);
        // A missing identity column is stored as an empty string.
        compiled.IdentityColumn = result.IdentityColumn ?? "";
        compiled.ViolationPredicate = result.Compiled.ViolationPredicate;
        compiled.MessageExpression = result.Compiled.MessageExpression;
        compiled.ExtensionJoin = result.Compiled.ExtensionJoin;
        compiled.RecordLabelExpression = result.Compiled.RecordLabelExpression;
        compiled.UserScopePredicate = result.Compiled.UserScopePredicate;
        compiled.MeaningfulChangePredicate = result.Compiled.MeaningfulChangePredicate;
        compiled.ValueSnapshotExpression = result.Compiled.ValueSnapshotExpression;
        compiled.SortOrder = clause.SortOrder;
    }

    private static async Task DeleteCompiledAsync(AppDbContext db, Guid clauseId, CancellationToken ct)
    {
        // Nothing happens when the clause has no compiled row.
        var compiled = await db.CompiledRules.FirstOrDefaultAsync(c => c.Id == clauseId, ct);
        if (compiled is not null) db.CompiledRules.Remove(compiled);
    }

    /// <summary>
    /// Her madde <c>RuleDeploymentService.CompileAsync</c> ile derlenir; derlenemeyen madde olursa hata verilir.
    /// Derlenen maddelerden dışa verilecek T-SQL betiği üretilir.
    /// </summary>
    public async Task<string> BuildScriptAsync(ControlRule rule, CancellationToken ct = default)
    {
        var databaseName = MikroNaming.DatabaseName(rule.CompanyCode);
        var service = new RuleDeploymentService(connections.For(databaseName), appDatabase, requireMikroSession);

        var clauses = new List<ScriptClause>();
        string? identityColumn = null;
        // The counter is 1-based, so a failure in the third clause in SortOrder reads "3. kural
        // derlenemedi".
        var no = 0;
        foreach (var clause in rule.Clauses.OrderBy(c => c.SortOrder))
        {
            no++;
            var (error, info, compiled) = await service.CompileAsync(ToDefinition(rule, clause), ct);
            if (error is not null || compiled is null)
                throw new InvalidOperationException($"{no}. kural derlenemedi: {error}");
            // Only the first clause's identity column is used; later clauses cannot change it.
            identityColumn ??= info!.IdentityColumn;
            clauses.Add(new ScriptClause(no, ClauseName(rule, clause), clause.MessageTemplate, clause.Operations, compiled));
        }

        // With no clauses the loop never runs, and the script gets an empty identity column and an
        // empty clause list.
        return RuleScriptBuilder.Build(databaseName, rule.Name, rule.TableName, identityColumn ?? "", clauses);
    }

    public async Task SetActiveAsync(Guid ruleId, bool isActive, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // An unknown Id throws instead of doing nothing, unlike DeleteAsync.
        var rule = await db.ControlRules.Include(r => r.Clauses).FirstOrDefaultAsync(r => r.Id == ruleId, ct)
                   ?? throw new InvalidOperationException("Kural bulunamadı.");
        rule.IsActive = isActive;
        rule.UpdatedAt = DateTime.UtcNow;
        var clauseIds = rule.Clauses.Select(c => c.Id).ToList();
        // ExecuteUpdateAsync runs at once as its own statement, apart from the SaveChanges below
        // that stores the rule's flag.
        await db.CompiledRules.Where(c => clauseIds.Contains(c.Id))
            .ExecuteUpdateAsync(u => u.SetProperty(c => c.IsActive, isActive), ct);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid ruleId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // An unknown Id is a no-op.
        var rule = await db.ControlRules.Include(r => r.Clauses).FirstOrDefaultAsync(r => r.Id == ruleId, ct);
        if (rule is not null)
        {
            var clauseIds = rule.Clauses.Select(c => c.Id).ToList();
            // Compiled rows are linked only by clause Id, so they are bulk-deleted directly before
            // the rule is removed.
            await db.CompiledRules.Where(c => clauseIds.Contains(c.Id)).ExecuteDeleteAsync(ct);
            db.ControlRules.Remove(rule);
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task<HealthReport> RunHealthCheckAsync(string? companyCode = null, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var started = DateTime.UtcNow;
        var issues = new List<HealthIssue>();
        var query = db.ControlRules.Include(r => r.Clauses).AsQueryable();
        // A null company code checks the rules of every company.
        if (companyCode is not null) query = query.Where(r => r.CompanyCode == companyCode);
        var rules = await query.ToListAsync(ct);

        foreach (var rule in rules)
        {
            var databaseName = MikroNaming.DatabaseName(rule.CompanyCode);
            // A service and paused state are built per rule because each rule may point to a
            // different company database.
            var service = new RuleDeploymentService(connections.For(databaseName), appDatabase, requireMikroSession);
            var paused = await TablePauseService.IsPausedAsync(db, rule.CompanyCode, rule.TableName, ct);
            // Clauses are checked in stored order here, not by SortOrder.
            foreach (var clause in rule.Clauses)
            {
                RuleDeploymentResult result;
                try
                {
                    result = await service.ValidateOnlyAsync(ToDefinition(rule, clause), ct);
                    // The clause serves as both source and target, and the write sits inside the
                    // try, so an exception from either step becomes a failed result.
                    await WriteCompiledAsync(db, databaseName, rule, clause, clause, result, paused, ct);
                }
                catch (Exception ex) { result = RuleDeploymentResult.Failed(ex.Message); }

                // These updates go to tracked entities and are saved once at the end of the check.
                clause.LastCheckedAt = DateTime.UtcNow;
                clause.IsBroken = !result.Success;
                clause.BrokenReason = result.Error;
                clause.Validation = result.Success ? ValidationState.Validated : ValidationState.Failed;
                clause.LastElapsedMs = result.Validation?.ElapsedMs;

                // Bozuk bir madde kuralın tamamını pasifleştirir.
                if (!result.Success)
                    rule.IsActive = false;

                // Each failing clause adds its own issue, so a rule with three broken clauses adds
                // three issues.
                if (!result.Success)
                    issues.Add(new HealthIssue(rule.Id, ClauseName(rule, clause), rule.CompanyCode, rule.TableName,
                                               result.Error ?? "Bilinmeyen hata"));
            }

            // Pasifleşen kuralın derlenmiş satırları da durur; tetik yalnızca CompiledRules.IsActive'e bakar.
            // Local also holds the rows this check has just added and not yet saved.
            var clauseIds = rule.Clauses.Select(c => c.Id).ToList();
            // Only deactivation is pushed here; an active rule's rows keep the IsActive that
            // WriteCompiledAsync just copied from it.
            if (!rule.IsActive)
                foreach (var compiled in (await db.CompiledRules.Where(c => clauseIds.Contains(c.Id)).ToListAsync(ct))
                             .Concat(db.CompiledRules.Local.Where(c => clauseIds.Contains(c.Id))))
                    compiled.IsActive = false;
        }
        // One save stores clause states, rule flags and compiled-row changes for every checked
        // rule.
        await db.SaveChangesAsync(ct);
        // Healthy rules are all rules minus the distinct rules with issues: with 10 rules and 3
        // issues from 2 rules, 8 are reported healthy.
        return new HealthReport(rules.Count, rules.Count - issues.Select(i => i.RuleId).Distinct().Count(), issues, (long)(DateTime.UtcNow - started).TotalMilliseconds);
    }
}
