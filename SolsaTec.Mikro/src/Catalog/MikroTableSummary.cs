/*
 * Carries a table's name, display name and curated flag.
 */
namespace SolsaTec.Mikro.Catalog;

public sealed record MikroTableSummary(string Name, string DisplayName, bool IsCurated);
