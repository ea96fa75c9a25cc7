/*
 * Signs license tokens as RS256 JWTs with keys generated per test instance and checks each verdict
 * of LicenseTokenVerifier. The cases cover a good token, every failure reason, the clock-skew
 * margins and the built-in public key set. The verifier knows only the test key under the test
 * kid, so another key or another kid yields a specific failure. The codec test pins the wire
 * format and shows that parsing alone does not check the signature.
 */
using System.Security.Cryptography;
using System.Text;
using SolsaTec.Licensing;
using SolsaTec.Licensing.Tokens;

namespace SolsaTec.Tests.Licensing;

/// Anahtar çifti testin içinde üretilir; ürünün gerçek anahtarlarıyla geçerli bir token yapılmaz.
public class LicenseTokenTests : IDisposable
{
    const string Kid = "test-kid";
    /// <summary>
    /// A fixed issue time keeps the expiry and skew cases reproducible.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    readonly RSA key = RSA.Create(2048);
    readonly RSA otherKey = RSA.Create(2048);
    readonly LicenseTokenVerifier verifier;

    /// <summary>
    /// The verifier trusts only key, filed under the test kid.
    /// </summary>
    public LicenseTokenTests() => verifier = new(new Dictionary<string, RSA> { [Kid] = key });

    public void Dispose()
    {
        key.Dispose();
        otherKey.Dispose();
    }

    /// <summary>
    /// Issues a one-year token for a fixed VKN and machine, with empty features unless some are
    /// given. The plan catalog sets the hard end. LicenseEvaluatorTests reuses this method.
    /// </summary>
    internal static LicenseToken Token(LicensePlan plan = LicensePlan.Standard, LicenseFeatureSet? features = null)
    {
        var termEnd = Now.AddDays(365);
        return LicenseToken.Create(
            new LicenseClaims
            {
                Plan = plan, Module = LicenseModules.RecordControls, Vkn = "1234567890",
                Machine = new string('a', 64), TermEnd = termEnd, HardEnd = PlanCatalog.HardEndFor(plan, termEnd), IssuedAt = Now,
            },
            features ?? new LicenseFeatureSet(), Now, "lic-1", "jti-1");
    }

    /// <summary>
    /// Signs the encoded signing input with SHA-256 and PKCS#1 v1.5 padding, which together form
    /// RS256.
    /// </summary>
    static string Sign(LicenseToken token, RSA rsa, string kid = Kid) =>
        LicenseTokenCodec.Encode(token, kid, b => rsa.SignData(b, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    [Fact]
    public void Good_token_verifies_and_reads_back_its_claims()
    {
        var token = Token(features: PlanCatalog.FeaturesFor(LicenseModules.RecordControls, LicensePlan.Standard));

        var result = verifier.Verify(Sign(token, key), Now);

        Assert.True(result.IsValid);
        Assert.Equal(TokenFailure.None, result.Failure);
        Assert.Equal(Kid, result.Kid);
        Assert.Equal(token, result.Token);
        // Expires lies 400 days past the hard end, which for a Standard token is 395 days after
        // issue.
        Assert.Equal(Now.AddDays(395) + TimeSpan.FromDays(400), result.Token!.Expires);
    }

    [Theory]
    [InlineData("badSignature", TokenFailure.BadSignature)]
    [InlineData("tampered", TokenFailure.BadSignature)]
    [InlineData("unknownKid", TokenFailure.UnknownKey)]
    [InlineData("wrongAudience", TokenFailure.WrongAudience)]
    [InlineData("wrongIssuer", TokenFailure.WrongAudience)]
    [InlineData("expired", TokenFailure.Expired)]
    [InlineData("lastMoment", TokenFailure.None)]
    [InlineData("notYet", TokenFailure.NotYetValid)]
    [InlineData("skewedClock", TokenFailure.None)]
    [InlineData("twoParts", TokenFailure.Malformed)]
    [InlineData("algNone", TokenFailure.Malformed)]
    public void Verifier_refuses_with_the_reason(string kind, TokenFailure expected)
    {
        var token = Token();
        var good = Sign(token, key);
        var skew = LicenseConstants.ClockSkew;
        // The tampered case keeps the good header and signature around another token's payload. A
        // wrong issuer is also reported as WrongAudience. Expiry takes effect at Expires plus
        // skew, and the issue time minus skew is still accepted. The default arm puts an alg none
        // header in front of the good payload and signature, which gives Malformed.
        var (jwt, now) = kind switch
        {
            "badSignature" => (Sign(token, otherKey), Now),
            "tampered" => (Sign(token, key).Split('.')[0] + "." + Sign(token with { Subject = "lic-2" }, key).Split('.')[1]
                           + "." + good.Split('.')[2], Now),
            "unknownKid" => (Sign(token, key, "other-kid"), Now),
            "wrongAudience" => (Sign(token with { Audience = "solsatec-web" }, key), Now),
            "wrongIssuer" => (Sign(token with { Issuer = "someone" }, key), Now),
            "expired" => (good, token.Expires + skew),
            "lastMoment" => (good, token.Expires + skew - TimeSpan.FromSeconds(1)),
            "notYet" => (good, Now - skew - TimeSpan.FromSeconds(1)),
            "skewedClock" => (good, Now - skew),
            "twoParts" => (good[..good.LastIndexOf('.')], Now),
            _ => (Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\",\"kid\":\"test-kid\"}") + good[good.IndexOf('.')..], Now),
        };

        var result = verifier.Verify(jwt, now);

        Assert.Equal(expected, result.Failure);
        Assert.Equal(expected == TokenFailure.None, result.IsValid);
    }

    [Fact]
    public void Built_in_verifier_refuses_a_foreign_key_under_the_current_kid()
    {
        // The verdict is BadSignature rather than UnknownKey, because the current kid is known but
        // its key did not make this signature.
        var result = LicensePublicKeys.Verifier.Verify(Sign(Token(), key, LicensePublicKeys.CurrentKid), Now);

        Assert.Equal(TokenFailure.BadSignature, result.Failure);
        Assert.Contains(LicensePublicKeys.CurrentKid, LicensePublicKeys.KnownKids);
    }

    [Fact]
    public void Codec_writes_whole_second_utc_and_parses_without_verifying()
    {
        // 02:00:00.900 at +02:00, which is 00:00:00.900 UTC.
        var issued = new DateTimeOffset(2025, 1, 1, 2, 0, 0, 900, TimeSpan.FromHours(2));
        var token = Token() with { IssuedAt = issued };
        // Signed with a key no verifier here trusts, since TryParse checks only the structure.
        var jwt = Sign(token, otherKey);

        Assert.True(LicenseTokenCodec.TryParse(jwt, out var parsed));
        Assert.Equal(Kid, parsed!.Kid);
        // Milliseconds are dropped and the time is stored in UTC.
        Assert.Equal(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero), parsed.Token.IssuedAt);
        // The signing input is the header and payload segments joined by a dot, as ASCII bytes.
        Assert.Equal(jwt[..jwt.LastIndexOf('.')], Encoding.ASCII.GetString(parsed.SigningInput));
        Assert.Equal("{\"alg\":\"RS256\",\"typ\":\"JWT\",\"kid\":\"test-kid\"}", Decode(jwt.Split('.')[0]));
        Assert.Contains("\"iat\":\"2025-01-01T00:00:00Z\"", Decode(jwt.Split('.')[1]));
        // Three segments that do not decode are refused, and so is a token with a fourth segment.
        Assert.False(LicenseTokenCodec.TryParse("a.b.c", out _));
        Assert.False(LicenseTokenCodec.TryParse(jwt + ".x", out _));
    }

    static string Base64Url(string text) => System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));
    static string Decode(string segment) => Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(segment));
}
