namespace SolsaTec.Licensing;

/// <summary>
/// Lisans sabitleri: bitişe 30 gün kala uyarı → 30 gün hoşgörü → sonra kapanır.
/// </summary>
public static class LicenseConstants
{
    /// <summary>Token'ı imzalayan ve token'ın hedeflendiği taraf.</summary>
    public const string Issuer = "solsatec-licensing";
    /// <summary>
    /// Audience is the party the token is meant for, paired with Issuer; both are fixed strings, so
    /// changing either makes every token minted with the previous value fail to match.
    /// </summary>
    public const string Audience = "solsatec-app";

    /// <summary>Makine parmak izi etiketi. Bununla hashlenir ki aynı GUID başka bir
    /// sistemdeki başka bir kavramla çakışmasın.</summary>
    public const string MachineHashPrefix = "solsatec.machine.v1|";

    /// <summary>Süre bitince kapatmadan önce tanınan gün sayısı.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    /// <summary>Token'ın son bitiş tarihinden sonra da yaşayan süresi.</summary>
    public static readonly TimeSpan TokenLifetimeAfterHardEnd = TimeSpan.FromDays(400);

    /// <summary>Bitiş tarihine ne kadar kala uyarı gösterilecek.</summary>
    public static readonly TimeSpan RenewalWarning = TimeSpan.FromDays(30);

    /// <summary>Tolere edilen saat kayması.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
}
