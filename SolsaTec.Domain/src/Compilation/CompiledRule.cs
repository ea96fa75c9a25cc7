namespace SolsaTec.Domain.Compilation;

/// <summary>
/// A rule after compiling its condition trees into T-SQL that the table's trigger runs over the changed rows.
/// Fields that follow a relationship are read through pre-resolved extension views.
/// </summary>
public sealed record CompiledRule
{
    /// <summary>SQL predicate that is true when a changed row violates the rule — the trigger query's WHERE clause.</summary>
    public required string ViolationPredicate { get; init; }

    /// <summary>SQL expression producing the violation message.</summary>
    public required string MessageExpression { get; init; }

    /// <summary>Pre-resolved extension views the query must LEFT JOIN, in order.</summary>
    public IReadOnlyList<string> ExtensionViews { get; init; } = [];

    /// <summary>SQL fragment — analogous to <see cref="ViolationPredicate"/> — joining pre-resolved extension views.</summary>
    public string? ExtensionJoin { get; init; }

    /// <summary>SQL expression producing the violation's record label, or null when the table has no label expression.</summary>
    public string? RecordLabelExpression { get; init; }

    /// <summary>Field keys the expressions reference, in ordinal order.</summary>
    public required IReadOnlyList<string> UsedFieldKeys { get; init; }

    /// <summary>SQL expression that writes the referenced fields' values of the violating row as "Name=value" text.</summary>
    public string? ValueSnapshotExpression { get; init; }

    /// <summary>SQL boolean predicate on <c>@UserNo</c> — true when the rule applies to the user making the change; null for every user.</summary>
    public string? UserScopePredicate { get; init; }

    /// <summary>SQL boolean predicate on <c>@UpdatedColumns</c>: false for an update that changes only ignored or noise fields.</summary>
    public string? MeaningfulChangePredicate { get; init; }
}
