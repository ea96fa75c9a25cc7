namespace SolsaTec.Mikro.Deployment;

/// <summary>Whether a known <c>Quanolor_&lt;TABLE&gt;</c> extension view is deployed.</summary>
public sealed record ExtensionViewState(string Table, bool Exists);
