using System.Text.Json.Serialization;

namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// Payload'un imzalanan kısmı. JSON anahtarları sözleşmedir; değiştirilmemeli.
/// </summary>
public sealed record LicenseClaims
{
    /// <summary>
    /// The JSON names are part of the signed payload; renaming one breaks reading of already issued
    /// tokens.
    /// </summary>
    [JsonPropertyName("plan")] public required LicensePlan Plan { get; init; }
    [JsonPropertyName("module")] public required string Module { get; init; }      // LicenseModules.*
    [JsonPropertyName("vkn")] public required string Vkn { get; init; }            // Lisanslı şirketin VKN'si
    [JsonPropertyName("machine")] public required string Machine { get; init; }    // Makine parmak izi hash'i
    /// <summary>
    /// The evaluator treats now &gt;= TermEnd as grace and now &gt;= HardEnd as expired, so HardEnd
    /// is expected to be no earlier than TermEnd.
    /// </summary>
    [JsonPropertyName("termEnd")] public required DateTimeOffset TermEnd { get; init; }  // Hoşgörü burada başlar
    [JsonPropertyName("hardEnd")] public required DateTimeOffset HardEnd { get; init; }  // Bundan sonra kilit
    [JsonPropertyName("issuedAt")] public required DateTimeOffset IssuedAt { get; init; }
}
