using SolsaTec.Licensing.Tokens;

namespace SolsaTec.Licensing;

/// <summary>
/// Planlara göre sınırlar ve süreler.
/// </summary>
public static class PlanCatalog
{
    /// <summary>
    /// Kayıt Denetimi modülü için: Free = 3 kontrol + yalnız kendi şirketleri.
    /// Standard = 15 kontrol + yalnız kendi şirketleri.
    /// Premium = sınırsız + tüm şirketler + hazır şablonlar. Diğer modüllerde boş küme.
    /// </summary>
    public static LicenseFeatureSet FeaturesFor(string module, LicensePlan plan)
    {
        // Only RecordControls has limits; every other module gets an empty set, which reads as no
        // cap and false flags.
        if (module != LicenseModules.RecordControls) return new LicenseFeatureSet();

        // Values are strings because they are signed into the token as-is. "unlimited" is read
        // back by GetInt as null, meaning no cap.
        return plan switch
        {
            LicensePlan.Free => LicenseFeatureSet.Of(
                ("Controls", "3"),
                ("OwnCompaniesOnly", "true"),
                ("PremiumTemplates", "false")),
            LicensePlan.Standard => LicenseFeatureSet.Of(
                ("Controls", "15"),
                ("OwnCompaniesOnly", "true"),
                ("PremiumTemplates", "false")),
            LicensePlan.Premium => LicenseFeatureSet.Of(
                ("Controls", "unlimited"),
                ("OwnCompaniesOnly", "false"),
                ("PremiumTemplates", "true")),
            _ => new LicenseFeatureSet()
        };
    }

    /// <summary>Free hariç hoşgörü 30 gün sonra biter; Free'de hoşgörü yok.</summary>
    public static DateTimeOffset HardEndFor(LicensePlan plan, DateTimeOffset termEnd) =>
        plan == LicensePlan.Free ? termEnd : termEnd + LicenseConstants.GracePeriod;

    /// <summary>Free planın süresi: 10 yıl.</summary>
    public static readonly TimeSpan FreeDuration = TimeSpan.FromDays(365 * 10);

    /// <summary>Plan sırası (karşılaştırma için): Free &lt; Standard &lt; Premium; bilinmiyorsa -1.</summary>
    public static int Rank(LicensePlan plan) => plan switch
    {
        LicensePlan.Free => 0,
        LicensePlan.Standard => 1,
        LicensePlan.Premium => 2,
        _ => -1
    };
}
