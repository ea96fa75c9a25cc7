/*
 * Enumerates token check results; None is zero, the default value.
 */
namespace SolsaTec.Licensing.Tokens;

public enum TokenFailure
{
    None = 0,
    Malformed,
    UnknownKey,
    BadSignature,
    WrongAudience,
    NotYetValid,
    Expired,
}
