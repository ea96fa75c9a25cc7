using System.Security.Cryptography;

namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// Verifies a signed license token against the compiled-in public keys.
///
/// The caller supplies now rather than this type reading DateTime.UtcNow,
/// so that grace-period behavior is testable without touching the machine clock.
/// </summary>
public sealed class LicenseTokenVerifier(IReadOnlyDictionary<string, RSA> publicKeys)
{
    public TokenVerification Verify(string jwt, DateTimeOffset now)
    {
        if (!LicenseTokenCodec.TryParse(jwt, out var parsed))
        {
            return TokenVerification.Fail(TokenFailure.Malformed);
        }

        // Parsed is non-null whenever TryParse returned true.
        if (!publicKeys.TryGetValue(parsed!.Kid, out var key))
        {
            // A kid the app has never heard of. Either a forgery, or a token
            // minted after a rotation for a client that was never updated.
            return TokenVerification.Fail(TokenFailure.UnknownKey);
        }

        // Signature before any claim is read: until this passes, every field of parsed is
        // attacker-controllable input.
        if (!key.VerifyData(
                parsed.SigningInput,
                parsed.Signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            return TokenVerification.Fail(TokenFailure.BadSignature);
        }

        var token = parsed.Token;

        // Audience before the time checks. A validly signed token minted for
        // something else is a different problem from an expired one, and
        // surfacing it as "expired" would send every confused customer down the
        // wrong support path.
        if (!string.Equals(token.Issuer, "solsatec-licensing", StringComparison.Ordinal) ||
            !string.Equals(token.Audience, "solsatec-app", StringComparison.Ordinal))
        {
            return TokenVerification.Fail(TokenFailure.WrongAudience);
        }

        // Skew loosens both bounds: with a two-minute skew, nbf 10:00 is accepted from 09:58
        // onward.
        if (token.NotBefore - LicenseConstants.ClockSkew > now)
        {
            return TokenVerification.Fail(TokenFailure.NotYetValid);
        }

        // Expiry is exclusive: at exactly exp plus skew the token is already expired.
        if (token.Expires + LicenseConstants.ClockSkew <= now)
        {
            return TokenVerification.Fail(TokenFailure.Expired);
        }

        return TokenVerification.Ok(token, parsed.Kid);
    }
}

/// <summary>
/// Token and Kid are non-null exactly when IsValid is true; Failure is None only then.
/// </summary>
public sealed record TokenVerification(
    bool IsValid,
    TokenFailure Failure,
    LicenseToken? Token,
    string? Kid)
{
    public static TokenVerification Ok(LicenseToken token, string kid) =>
        new(true, TokenFailure.None, token, kid);

    public static TokenVerification Fail(TokenFailure failure) =>
        new(false, failure, null, null);
}
