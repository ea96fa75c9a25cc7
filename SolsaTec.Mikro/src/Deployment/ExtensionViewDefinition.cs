using SolsaTec.Mikro.Deployment;

namespace SolsaTec.Mikro.Deployment;

/// <summary>
/// A <c>Quanolor_&lt;TABLE&gt;</c> view, described in one place so it can be listed, checked for
/// existence, and deployed.
/// </summary>
public sealed record ExtensionViewDefinition(string Table, string Select)
{
    public string Name => MikroSchema.ExtensionViewName(Table);

    /// <summary>
    /// Name is bracket-escaped. Select is trimmed and pasted in as-is, so it must be one complete
    /// SELECT.
    /// </summary>
    public string Ddl => $"CREATE OR ALTER VIEW dbo.[{Name.Replace("]", "]]")}] AS\n{Select.Trim()}\n";
}
