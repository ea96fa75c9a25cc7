/*
 * Ways a rule group can combine its conditions: All, Any or None.
 */
namespace SolsaTec.Domain.Rules;

public enum GroupOperator { All, Any, None }
