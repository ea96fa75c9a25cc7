/*
 * Three validation states used in the rules domain: Pending, Validated and Failed.
 */
namespace SolsaTec.Domain.Rules;

public enum ValidationState
{
    Pending,
    Validated,
    Failed
}
