using SolsaTec.Licensing.Tokens;

namespace SolsaTec.Licensing;

/// <summary>
/// Bir token + bu makinenin fiili durumu → hafif bir anlık görüntü. Arayüz ve yerel
/// geçitler bunu sorar.
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>Token'dan yerel durumu çıkarır; VKN ve makine eşleşmesini de işaretler.</summary>
    /// <param name="localVkn">Yerelde seçili şirketin VKN'si.</param>
    public static LicenseStatus Evaluate(LicenseToken token, DateTimeOffset now, string localVkn, string localMachineHash)
    {
        // The claims are read once here and every derived field comes from them, so the status
        // never mixes two different tokens.
        var c = token.License;

        // Checked from the latest boundary down: at or after HardEnd is Expired, at or after
        // TermEnd is grace, otherwise Active. A Free plan has HardEnd equal to TermEnd, so it goes
        // straight from Active to Expired.
        var phase = now >= c.HardEnd ? LicensePhase.Expired
            : now >= c.TermEnd ? LicensePhase.Grace
            : LicensePhase.Active;

        // Token'da sınır şablonu boşsa plan kataloğundan türet.
        var features = token.Features.Values.Count > 0 ? token.Features : PlanCatalog.FeaturesFor(c.Module, c.Plan);

        // Day counts round up, so 0.2 days left reads as 1 and 1.5 days reads as 2; once past the
        // date they go to zero or below. RenewalWarning is also true during grace, because TermEnd
        // minus now is negative there.
        return new LicenseStatus
        {
            Phase = phase,
            Plan = c.Plan,
            Module = c.Module,
            Vkn = c.Vkn,
            TermEnd = c.TermEnd,
            HardEnd = c.HardEnd,
            Features = features,
            VknMatches = string.Equals(c.Vkn, localVkn, StringComparison.Ordinal),
            MachineMatches = string.Equals(c.Machine, localMachineHash, StringComparison.Ordinal),
            DaysToTermEnd = (int)Math.Ceiling((c.TermEnd - now).TotalDays),
            DaysToHardEnd = (int)Math.Ceiling((c.HardEnd - now).TotalDays),
            RenewalWarning = phase != LicensePhase.Expired && c.TermEnd - now <= WarningWindow(c.Plan)
        };
    }

    /// <summary>Free planda önceden uyarı yok.</summary>
    private static TimeSpan WarningWindow(LicensePlan plan) =>
        plan == LicensePlan.Free ? TimeSpan.Zero : LicenseConstants.RenewalWarning;
}

/// <summary>
/// Yerel lisans durumu. <see cref="IsUsable"/> false ise arayüz kilitlenir ve yerel
/// geçitler kuralı/bildirimi çalıştırmaz.
/// </summary>
public sealed record LicenseStatus
{
    /// <summary>
    /// Phase alone does not unlock anything; IsUsable also requires the VKN and machine matches.
    /// </summary>
    public required LicensePhase Phase { get; init; }
    public required LicensePlan Plan { get; init; }
    /// <summary>
    /// Ordinal comparison against the LicenseModules constants, so a difference in case means the
    /// module is not allowed.
    /// </summary>
    public required string Module { get; init; }   // LicenseModules.*
    public required string Vkn { get; init; }

    /// <summary>Aktif dönemin sonu. Bundan sonra hoşgörü süresi başlar.</summary>
    public required DateTimeOffset TermEnd { get; init; }
    /// <summary>Mutlak son. Bundan SONRA kapanır.</summary>
    public required DateTimeOffset HardEnd { get; init; }

    /// <summary>Plana gelen sınırlar.</summary>
    public required LicenseFeatureSet Features { get; init; }

    /// <summary>
    /// Both matches are exact ordinal string compares, so a hash with different case or a VKN with
    /// padding counts as a mismatch.
    /// </summary>
    public required bool VknMatches { get; init; }
    public required bool MachineMatches { get; init; }
    public required int DaysToTermEnd { get; init; }
    public required int DaysToHardEnd { get; init; }
    public required bool RenewalWarning { get; init; }

    /// <summary>Süre bittiyse ya da VKN/bilgisayar uyuşmazlığı varsa false: arayüz kilitli kalır.</summary>
    public bool IsUsable =>
        Phase != LicensePhase.Expired
        && VknMatches
        && MachineMatches;

    /// <summary>Bu modül satın alınmış mı?</summary>
    public bool AllowsModule(string module) => IsUsable && string.Equals(Module, module, StringComparison.Ordinal);

    /// <summary>Kontrol sınırı; "unlimited" ya da tanımsızsa null.</summary>
    public int? ControlLimit => Features.GetInt("Controls");

    /// <summary>Bir kontrol daha eklenebilir mi (sınırsızsa ya da sınırın altındayken true).
    /// Lisans kullanılamıyorsa false.</summary>
    public bool AllowsAnotherControl(int currentCount)
    {
        // An unusable licence refuses additions even when the plan is unlimited.
        if (!IsUsable) return false;
        var limit = ControlLimit;
        // The limit is exclusive: with limit 3, counts 0, 1 and 2 allow one more, and 3 does not.
        // A null limit means no cap.
        return limit == null || currentCount < limit;
    }

    /// <summary>Yalnız lisanslı şirketler mi seçilebilir.</summary>
    public bool OwnCompaniesOnly => Features.GetBool("OwnCompaniesOnly");

    /// <summary>Şirket seçilebilir mi? Lisans kullanılamıyorsa false; OwnCompaniesOnly yoksa
    /// her şirket, varsa yalnız lisanslı VKN'li şirket.</summary>
    public bool AllowsCompany(bool companyHasLicensedVkn) =>
        IsUsable && (!OwnCompaniesOnly || companyHasLicensedVkn);

    /// <summary>Hazır şablonlara erişim.</summary>
    public bool AllowsPremiumTemplates => IsUsable && Features.GetBool("PremiumTemplates");
}
