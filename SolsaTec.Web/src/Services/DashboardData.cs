namespace SolsaTec.Web.Services;

/// <summary>
/// The dashboard's assembled data: KPI counts, the trend line, tables,
/// companies, attention list, recent violations and recent failed runs.
/// </summary>
/// <param name="Running">Running controls.</param>
/// <param name="Stopped">Stopped controls.</param>
/// <param name="Silent">Silent controls.</param>
/// <param name="BlockedToday">Blocked today.</param>
/// <param name="BlockedTotal">Blocked in total.</param>
/// <param name="Trend">The trend values.</param>
/// <param name="Tables">The table rows.</param>
/// <param name="Companies">The company rows.</param>
/// <param name="Attention">The attention list.</param>
/// <param name="Recent">The recent violations.</param>
/// <param name="Failures">The failed-run summaries.</param>
public sealed record DashboardData(
	int Running,
	int Stopped,
	int Silent,
	int BlockedToday,
	int BlockedTotal,
	IReadOnlyList<int> Trend,
	IReadOnlyList<TableSummary> Tables,
	IReadOnlyList<CompanySummary> Companies,
	IReadOnlyList<AttentionItem> Attention,
	IReadOnlyList<ViolationEntry> Recent,
	IReadOnlyList<string> Failures);
