namespace SolsaTec.Domain.Rules;

/// <summary>
/// A single rule, identified by <see cref="Name"/>; JSON-serializable.
/// Several rules may be defined for the same table.
/// </summary>
public sealed record RuleDefinition
{
    /// <summary>
    /// Name identifies the rule, while TableName may repeat across rules, so several rules can
    /// share one table.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>The table the rule applies to; matches the <c>TABLE_NAME</c> value from the catalog.</summary>
    public required string TableName { get; init; }

    /// <summary>The row operations that fire the rule.</summary>
    public required RuleOperations Operations { get; init; }

    /// <summary>
    /// Filter (the row matches the rule if this condition is true). If null, it is valid for every row.
    /// </summary>
    public ConditionGroup? Scope { get; init; }

    /// <summary>
    /// The condition checked for matching rows. For update triggers the operand may also be {new.X}/{old.X}.
    /// </summary>
    public ConditionGroup Assertion { get; init; }

    /// <summary>How the rule behaves when it fires.</summary>
    public AssertionMode Mode { get; init; }

    /// <summary>
    /// The message template used when the rule rejects.
    /// </summary>
    public required string MessageTemplate { get; init; }

    /// <summary>Which users the rule applies to.</summary>
    public UserScopeMode UserScope { get; init; }

    /// <summary>User numbers for SpecificUsers.</summary>
    public IReadOnlyList<int> UserNumbers { get; init; } = Array.Empty<int>();

    /// <summary>Role numbers for SpecificRoles.</summary>
    public IReadOnlyList<int> RoleNumbers { get; init; } = Array.Empty<int>();

    /// <summary>List of fields exempt from UPDATE trigger.</summary>
    public IReadOnlyList<string> IgnoredFieldsOnUpdate { get; init; } = Array.Empty<string>();
}
