using SolsaTec.Domain.Catalog;

namespace SolsaTec.Domain.Compilation;

/// <summary>
/// Per value type, the SQL snippet that means "value not defined/empty". It depends on the type since SQL
/// Server has no universal empty value; and the date and Guid sentinels for the whole system are the same
/// ('18991231' / '00000000-...').
/// </summary>
public static class EmptyValueRules
{
    public const string DateSentinel = "'18991231'";
    public const string GuidSentinel = "'00000000-0000-0000-0000-000000000000'";

    // canBeRealNull adds "OR/AND <expression> IS NULL" for columns that may hold a real NULL.

    public static string IsEmpty(string expression, ValueKind kind, bool canBeRealNull)
    {
        // Each kind maps to its own empty marker; Date uses <= so any value at or before the
        // sentinel day also counts as empty.
        var sentinel = kind switch
        {
            ValueKind.Text => $"{expression} = N''",
            ValueKind.Number => $"{expression} = 0",
            ValueKind.Date => $"{expression} <= {DateSentinel}",
            ValueKind.Boolean => $"{expression} = 0",
            ValueKind.Guid => $"{expression} = {GuidSentinel}",
            _ => throw new RuleCompilationException($"Bilinmeyen değer tipi: {kind}")
        };
        // The whole snippet is parenthesized so it can be embedded inside AND/OR chains without
        // precedence changes; e.g. Number with NULLs gives (x IS NULL OR x = 0).
        return canBeRealNull ? $"({expression} IS NULL OR {sentinel})" : $"({sentinel})";
    }

    /// <summary>
    /// This is the logical negation of IsEmpty: NULL handling flips OR to AND and every sentinel
    /// test is inverted.
    /// </summary>
    public static string IsNotEmpty(string expression, ValueKind kind, bool canBeRealNull)
    {
        var sentinel = kind switch
        {
            ValueKind.Text => $"{expression} <> N''",
            ValueKind.Number => $"{expression} <> 0",
            ValueKind.Date => $"{expression} > {DateSentinel}",
            ValueKind.Boolean => $"{expression} = 1",
            ValueKind.Guid => $"{expression} <> {GuidSentinel}",
            _ => throw new RuleCompilationException($"Bilinmeyen değer tipi: {kind}")
        };
        return canBeRealNull ? $"({expression} IS NOT NULL AND {sentinel})" : $"({sentinel})";
    }
}
