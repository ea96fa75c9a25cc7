/*
 * Lists the comparisons a rule condition can use, mostly as positive and negated pairs, plus
 * range, list, length, emptiness and change checks.
 */
namespace SolsaTec.Domain.Rules;

public enum CompareOperator
{
    Equals,
    NotEquals,
    Greater,
    GreaterOrEqual,
    Less,
    LessOrEqual,

    Like,
    NotLike,

    /// <summary>Metnin içinde geçiyor mu.</summary>
    Contains,
    NotContains,

    Between,
    NotBetween,

    InList,
    NotInList,

    LengthEquals,
    LengthAtLeast,
    LengthAtMost,

    IsEmpty,
    IsNotEmpty,

    Changed,
    NotChanged,

    Untouched,
    Touched
}
