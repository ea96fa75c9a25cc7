using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// Compact JWS serialization of <see cref="LicenseToken"/>, usable offline.
///
/// The signing input is the JWS structure itself, not an opaque blob:
/// the JOSE header carries the algorithm and the kid, and the claims only
/// appear base64url-encoded inside the token. That is what lets the standard
/// JWT claim registry apply unchanged.
///
/// The bytes signed are exactly the first two dot-separated segments, which is
/// the RFC 7515 signing input, so <see cref="ParsedToken.SigningInput"/> and
/// <see cref="ParsedToken.Signature"/> are the raw JWS material for anyone who
/// wants to inspect or re-implement verification.
///
/// Serialization is deliberately independent of the host JSON settings: .NET's
/// default DateTimeOffset converter writes "o" with fractional seconds, so two
/// machines can sign different bytes for identical claims, and minter and
/// verifier must not depend on what the host application happens to configure.
/// The converter here emits and accepts one fixed form.
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>
    /// The only algorithm TryParse accepts; a header naming any other value, including "none", is
    /// rejected before any key lookup.
    /// </summary>
    public const string Algorithm = "RS256";

    /// <summary>
    /// Private and self-contained, so the signed bytes depend only on the claims, never on host
    /// serializer settings.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        // Null members are omitted on write. No host configuration is consulted
        // because minter and verifier must never depend on what the host app has set.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(), new UtcZuluConverter() },
    };

    /// <summary>
    /// The JOSE header. Alg is the load-bearing field: the app accepts exactly
    /// RS256 and rejects anything else, including "none".
    /// </summary>
    sealed record JwtHeader(
        [property: JsonPropertyName("alg")] string Alg,
        [property: JsonPropertyName("typ")] string Typ,
        [property: JsonPropertyName("kid")] string Kid);

    public static string Encode(LicenseToken token, string kid, Func<byte[], byte[]> signRs256)
    {
        var (signingInput, bytes) = SigningInput(token, kid);
        // The signature covers the ASCII bytes of header.body exactly as emitted; the signer
        // callback must sign those bytes with RSA-SHA256 and PKCS#1 v1.5 padding or the verifier
        // rejects them.
        return signingInput + '.' + Base64UrlText(signRs256(bytes));
    }

    public static async Task<string> EncodeAsync(
        LicenseToken token,
        string kid,
        Func<byte[], Task<byte[]>> signRs256)
    {
        var (signingInput, bytes) = SigningInput(token, kid);
        // Same layout as Encode, for signers that are asynchronous.
        return signingInput + '.' + Base64UrlText(await signRs256(bytes));
    }

    static (string SigningInput, byte[] Bytes) SigningInput(LicenseToken token, string kid)
    {
        // Property order is fixed by declaration, so the signed segment is a pure
        // function of the claims and the verifier never re-serializes.
        var header = Base64UrlText(JsonSerializer.SerializeToUtf8Bytes(
            new JwtHeader(Algorithm, "JWT", kid), Json));
        // Base64url output is pure ASCII, so the ASCII encoding below loses nothing.
        var body = Base64UrlText(JsonSerializer.SerializeToUtf8Bytes(token, Json));
        var signingInput = header + '.' + body;
        return (signingInput, Encoding.ASCII.GetBytes(signingInput));
    }

    /// <summary>
    /// Splits without verifying. No claim inside is trustworthy yet; verification
    /// and expiry are the verifier's job.
    /// </summary>
    public static bool TryParse(string jwt, out ParsedToken? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return false;
        }

        // Three segments, nothing more: RFC 7515 compact serialization has no
        // other layout, and rejecting extras shuts out ambiguous inputs.
        var parts = jwt.Split('.');
        // A token containing a dot in any segment, or a trailing dot, splits into more than three
        // parts and is refused here.
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            var header = JsonSerializer.Deserialize<JwtHeader>(Base64Url.DecodeFromChars(parts[0]), Json);
            // A missing or empty kid is rejected now so the verifier's dictionary lookup always
            // gets a real key.
            if (header is null || header.Alg != Algorithm || string.IsNullOrEmpty(header.Kid))
            {
                return false;
            }

            var token = JsonSerializer.Deserialize<LicenseToken>(
                Base64Url.DecodeFromChars(parts[1]), Json);
            if (token is null)
            {
                return false;
            }

            parsed = new ParsedToken(
                header.Kid,
                token,
                Encoding.ASCII.GetBytes(parts[0] + '.' + parts[1]),
                Base64Url.DecodeFromChars(parts[2]));
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return false;
        }
    }

    static string Base64UrlText(byte[] bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>
    /// Writes yyyy-MM-dd'T'HH:mm:ss'Z' (UTC, whole seconds), always.
    ///
    /// A fixed form makes the JOSE signing input deterministic: host settings
    /// (for example a global camelCase + ISO8601 converter) can no longer change
    /// the signed bytes.
    /// </summary>
    sealed class UtcZuluConverter : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Accepts any offset and normalizes it to UTC; e.g. "2025-01-01T02:00:00+02:00" reads back
        /// as 00:00:00Z.
        /// </summary>
        public override DateTimeOffset Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            // AssumeUniversal covers input without an offset, and
            // AdjustToUniversal yields an exact zero offset.
            DateTimeOffset.Parse(
                reader.GetString()!,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal);

        /// <summary>
        /// Truncates to whole seconds: 12:00:00.900 is written as 12:00:00Z, which is why exp can
        /// be up to a second earlier than the in-memory value.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// A token whose claims have been parsed but not authenticated. Nothing in this
/// record should be trusted until the signature check has passed.
/// </summary>
public sealed record ParsedToken(string Kid, LicenseToken Token, byte[] SigningInput, byte[] Signature);
