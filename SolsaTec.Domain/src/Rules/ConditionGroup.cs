namespace SolsaTec.Domain.Rules;

/// <summary>
/// A boolean group: combines child conditions with <see cref="All"/>/<see cref="Any"/>/<see cref="None"/>.
/// Used recursively (e.g. <c>(a AND (b OR c))</c>).
/// </summary>
public sealed record ConditionGroup(GroupOperator Operator, IReadOnlyList<ConditionNode> Children)
    : ConditionNode
{
    /// <summary>
    /// The params array becomes the Children list as passed; an empty call yields a group with no
    /// children, and how that evaluates is left to the compiler.
    /// </summary>
    public static ConditionGroup All(params ConditionNode[] children) => new(GroupOperator.All, children);

    /// <summary>
    /// Any is the OR counterpart of All; None negates the OR of its children.
    /// </summary>
    public static ConditionGroup Any(params ConditionNode[] children) => new(GroupOperator.Any, children);

    // None = "bunlardan biri de değil" (NOT (a OR b OR c)).
    public static ConditionGroup None(params ConditionNode[] children) => new(GroupOperator.None, children);
}
