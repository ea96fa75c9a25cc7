namespace SolsaTec.Domain.Rules;

/// <summary>
/// A single predicate: <c>X ◯ V1[, V2]</c>. <see cref="Values"/> semantics depend on <see cref="Operator"/>.
/// </summary>
public sealed record ConditionLeaf(
    string FieldKey,
    CompareOperator Operator,
    IReadOnlyList<ConditionValue> Values) : ConditionNode
{
    /// <summary>
    /// Values are kept in the order given, since operators with two operands read the first and
    /// second positions.
    /// </summary>
    public static ConditionLeaf Of(string fieldKey, CompareOperator op, params ConditionValue[] values) =>
        new(fieldKey, op, values);

    // For unary predicates (no value operands).
    public static ConditionLeaf Of(string fieldKey, CompareOperator op) =>
        new(fieldKey, op, Array.Empty<ConditionValue>());
}
