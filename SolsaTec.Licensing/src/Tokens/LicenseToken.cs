using System.Text.Json.Serialization;

namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// The signed payload inside a license JWT. Claim names are deliberately short:
/// they travel in every launch and keep the customer's paste small.
/// Standard JWT claims are first-class; the issuer's own claims are nested.
/// </summary>
public sealed record LicenseToken
{
    /// <summary>Issuer. Fixed.</summary>
    [JsonPropertyName("iss")]
    public required string Issuer { get; init; }

    /// <summary>Audience. Fixed: this token is for the app, nothing else.</summary>
    [JsonPropertyName("aud")]
    public required string Audience { get; init; }

    /// <summary>The license id.</summary>
    [JsonPropertyName("sub")]
    public required string Subject { get; init; }

    /// <summary>Unique per token issuance.</summary>
    [JsonPropertyName("jti")]
    public required string TokenId { get; init; }

    /// <summary>
    /// Written by the codec as whole-second UTC, so any sub-second part of the issuing clock is
    /// dropped before signing.
    /// </summary>
    [JsonPropertyName("iat")]
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// Set equal to IssuedAt by Create; the verifier allows ClockSkew before it, so a slightly slow
    /// client clock still accepts a fresh token.
    /// </summary>
    [JsonPropertyName("nbf")]
    public required DateTimeOffset NotBefore { get; init; }

    /// <summary>
    /// Hard end plus the offline grace. Do not cache the token past this.
    /// </summary>
    [JsonPropertyName("exp")]
    public required DateTimeOffset Expires { get; init; }

    [JsonPropertyName("lic")]
    public required LicenseClaims License { get; init; }

    [JsonPropertyName("lim")]
    public required LicenseFeatureSet Features { get; init; }

    /// <summary>
    /// Issuer and audience are fixed here and must match the literals the verifier compares
    /// ordinally; changing one side alone makes every new token fail as WrongAudience.
    /// </summary>
    public static LicenseToken Create(
        LicenseClaims license,
        LicenseFeatureSet features,
        DateTimeOffset now,
        string subject,
        string tokenId)
    {
        // Expiry derives from the license, not from now: reissuing the same license yields the
        // same exp, so a fresh token never extends access.
        return new LicenseToken
        {
            Issuer = "solsatec-licensing",
            Audience = "solsatec-app",
            Subject = subject,
            TokenId = tokenId,
            IssuedAt = now,
            NotBefore = now,
            Expires = license.HardEnd + LicenseConstants.TokenLifetimeAfterHardEnd,
            License = license,
            Features = features,
        };
    }
}
