namespace SolsaTec.Domain.Compilation;

/// <summary>
/// A rule after compiling its EL expressions into one-row-per-violation SQL — the fast path for fallback-free rules
/// (every rule on the original attribute data). Row sets that follow a relationship join pre-resolved
/// <c>rule_mjf_cost</c> extension views.
/// </summary>
public sealed record CompiledRule
{
    /// <summary>SQL predicate that is true when a mjf cost violates the rule — the finding query's WHERE clause.</summary>
    public required string ViolationPredicate { get; init; }

    /// <summary>SQL expression producing the violation message.</summary>
    public required string MessageExpression { get; init; }

    /// <summary>Pre-resolved extension views the query must LEFT JOIN, in order.</summary>
    public IReadOnlyList<string> ExtensionViews { get; init; } = [];

    /// <summary>SQL fragment — analogous to <see cref="ViolationPredicate"/> — joining pre-resolved extension views.</summary>
    public string? ExtensionJoin { get; init; }

    /// <summary>SQL expression producing the snapshot's record label, or null when the rule has no record-key signal.</summary>
    public string? RecordLabelExpression { get; init; }

    /// <summary>Field keys the expressions reference — recorded on each snapshot's provenance.</summary>
    public required IReadOnlyList<string> UsedFieldKeys { get; init; }

    /// <summary>SQL expression that builds the snapshot's changed-key → value-before JSON from the violation row's own columns.</summary>
    public string? ValueSnapshotExpression { get; init; }

    /// <summary>SQL boolean predicate — true when the coster recorded the violation (<c>UserModification = 1</c>).</summary>
    public string? UserScopePredicate { get; init; }

    /// <summary>SQL boolean predicate: false for an auto-update gluing <c>Cost</c> refresh (see <c>MeaningfulChangeClassifier</c> case 3b).</summary>
    public string? MeaningfulChangePredicate { get; init; }
}
