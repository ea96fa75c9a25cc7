/*
 * Records whether a compiled rule worked, its error text and the elapsed milliseconds.
 */
using Microsoft.Data.SqlClient;

namespace SolsaTec.Mikro.Rules;

public sealed record RuleValidationResult(bool Compiles, string? Error, long ElapsedMs)
{
    public static RuleValidationResult Failed(string error, long ms) => new(false, error, ms);
}
