using System.Security.Cryptography;

namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// The public keys the app can verify against. The private keys never touch
/// the app or this repo. To rotate: add the new kid's
/// PEM, ship a build, then start issuing with the new kid. Tokens minted before
/// the rotation keep verifying for as long as their old kid stays here, which is
/// the whole point — a rotation never kills paid access or forces every customer
/// to re-activate.
/// </summary>
public static class LicensePublicKeys
{
    /// <summary>
    /// Must be a key of Pems; tokens are minted under this kid and a kid absent from the map fails
    /// verification as UnknownKey.
    /// </summary>
    public const string CurrentKid = "c3bc6e0e8ea24628a52803b1c8b23235";

    // Raw SubjectPublicKeyInfo PEM as written by .NET's
    // RSA.ExportSubjectPublicKeyInfoPem() — bounded by the -----(BEGIN|END)
    // PUBLIC KEY----- markers with no encryption header, which is exactly what
    // .NET's RSA.ImportFromPem expects. Keyed by kid so a token
    // is verified against the key it declares. Never commit a private key.
    static readonly IReadOnlyDictionary<string, string> Pems =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [CurrentKid] =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAifesFDZEshDhDNG6CXCp\n" +
                "qxdeoeZNWssvPf116azVEc9iDFIiVV1a6UqbVZvJveWAv905hd8qjszwbmY7SPb5\n" +
                "yX0ERN6/18mirY6T5nraaeEHy1wOzhsfyh9TtnKOm3T8clHOH/evckSN3Xw2iMrQ\n" +
                "0Z57oIbj1iKK6jzHWH4FcVMUIN409cfw6tiCxhJSNfchl47YvkdNwIZZKgCPDqRL\n" +
                "561LiR/JnkOq5waIJWkE38Zq18pcMzhZ8nLdzX1qzC5sUdFWr2tcr4dOCYPsDvLX\n" +
                "JkP4D8PYAattRO2901F+JoCpdg9lm9mTiVT4ge49cRHdlUGAb5llOobvIHt0QvXW\n" +
                "xQIDAQAB\n" +
                "-----END PUBLIC KEY-----",
        };

    /// <summary>
    /// A snapshot copy of the keys, so callers cannot reach the underlying dictionary.
    /// </summary>
    public static IReadOnlyCollection<string> KnownKids => [.. Pems.Keys];

    /// <summary>
    /// The returned RSA holds only public parameters and is owned by the caller; ImportFromPem
    /// throws on a PEM it cannot read.
    /// </summary>
    public static RSA FromPem(string pem)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return rsa;
    }

    /// <summary>
    /// Built once when the class is first used; a malformed PEM in the map throws at that point and
    /// makes every verification unavailable.
    /// </summary>
    public static LicenseTokenVerifier Verifier { get; } = new(
        Pems.ToDictionary(
            p => p.Key,
            p => FromPem(p.Value),
            StringComparer.Ordinal));
}
