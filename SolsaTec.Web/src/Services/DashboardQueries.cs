using SolsaTec.Domain.Rules;

namespace SolsaTec.Web.Services;

/// <summary>
/// A compact row of the company breakdown:
/// per-company control count and running / broken / pending / blocked state.
/// </summary>
public sealed record CompanySummary(
	string Code,
	string Name,
	int Controls,
	int Running,
	int Broken,
	int Pending,
	int Blocked);

/// <summary>
/// An attention-list row: a rule that needs a look, with its table,
/// company, state and the reason shown.
/// </summary>
public sealed record AttentionItem(
	Guid RuleId,
	string Name,
	string TableName,
	string CompanyCode,
	ValidationState State,
	string Reason);

/// <summary>
/// A table row of the breakdown: its controls and blocks, the companies that have controls on
/// it and those of them where the table is paused.
/// </summary>
public sealed record TableSummary(
	string TableName,
	string DisplayName,
	int Controls,
	int Blocked,
	IReadOnlyList<string> CompanyCodes,
	IReadOnlyList<string> PausedCompanies);
