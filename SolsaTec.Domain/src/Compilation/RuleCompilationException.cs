/*
 * Exception for rule-to-SQL compilation failures, such as an unrecognised value kind in
 * empty-value checks.
 */
namespace SolsaTec.Domain.Compilation;

public sealed class RuleCompilationException(string message) : Exception(message);
