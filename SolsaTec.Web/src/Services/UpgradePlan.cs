/*
 * Records carry an upgrade plan (pending migrations plus each company's trigger and view lines)
 * and the outcome of applying it. Work totals the items still to process.
 */
using System.Data.Common;
using SolsaTec.Mikro;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Options;

namespace SolsaTec.Web.Services;

public sealed record TriggerLine(string Table, bool Exists, bool Orphan);
public sealed record ViewLine(string Table, bool Exists);
public sealed record CompanyUpgrade(string Code, string Name, IReadOnlyList<TriggerLine> Triggers,
                                    IReadOnlyList<ViewLine> Views, string? Error)
{
    /// <summary>
    /// A company with an Error counts zero; with 3 triggers and 2 views and no error it counts 5.
    /// </summary>
    public int Work => Error is null ? Triggers.Count + Views.Count : 0;
}
public sealed record UpgradePlan(string? AppVersion, int AppliedMigrations, IReadOnlyList<string> PendingMigrations,
                                 IReadOnlyList<CompanyUpgrade> Companies, string? Error)
{
    /// <summary>
    /// The plan's own Error does not change this count.
    /// </summary>
    public int Work => PendingMigrations.Count + Companies.Sum(c => c.Work);
}
public sealed record UpgradeOutcome(int MigrationsApplied, int TriggersDeployed, int ViewsDeployed, IReadOnlyList<string> Failures)
{
    /// <summary>
    /// True whenever Failures is empty, even if nothing was deployed.
    /// </summary>
    public bool Clean => Failures.Count == 0;
}
