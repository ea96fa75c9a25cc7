namespace SolsaTec.Mikro.Deployment;

/// <summary>
/// The names given to a table's rule trigger and extension views.
/// </summary>
public static class MikroSchema
{
    public static string TriggerName(string tableName) => $"Quanolor_Trg_{tableName}";
    public static string ExtensionViewName(string tableName) => $"Quanolor_{tableName}";

    /// <summary>
    /// LIKE pattern matching every extension view of <paramref name="tableName"/>
    /// (<c>Quanolor_&lt;TABLE&gt;_…</c>), with the LIKE wildcards in the prefix escaped.
    /// </summary>
    public static string ExtensionViewPattern(string tableName) => Esc($"{ExtensionViewName(tableName)}_") + "%";

    // [ escape first, so the brackets the other two introduce are not themselves escaped.
    private static string Esc(string metin) => metin
        .Replace("[", "[[]")
        .Replace("_", "[_]")
        .Replace("%", "[%]");

    /// <summary>
    /// The part of an extension view name after the fixed
    /// <c>Quanolor_&lt;TABLE&gt;_</c> prefix.
    /// </summary>
    public static string ExtensionViewLabel(string tableName, string viewName)
    {
        var prefix = $"{ExtensionViewName(tableName)}_";
        // Returns an empty string when the prefix does not match or nothing follows it, so a view
        // named exactly Quanolor_T_ has no label.
        return viewName.Length > prefix.Length && viewName.StartsWith(prefix, StringComparison.Ordinal)
            ? viewName[prefix.Length..]
            : "";
    }
}
