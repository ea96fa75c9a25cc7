/*
 * Builds a per-module license snapshot from the license table by verifying each stored token's
 * signature and comparing its machine and tax-number binding with this server's identity. The
 * snapshot is cached for twenty seconds behind a semaphore. Activation, server checks and expiry
 * enforcement each write to the same table through a fresh DbContext, then call Invalidate so the
 * next GetAsync reloads and Changed subscribers are notified. ActivateAsync takes the module from
 * the server-returned token, CheckNowAsync renews or drops bindings, EnforceExpiryAsync switches
 * off control rules once the core license has expired, and CanAddControlAsync gates new controls
 * using the cached snapshot.
 */
using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Licensing;
using SolsaTec.Licensing.Codes;
using SolsaTec.Licensing.Tokens;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Licensing;

/// <summary>
/// Yerel lisans yöneticisi: <c>tblLisans</c>'taki girdileri okur, jeton imzasını doğrular,
/// makine/VKN bağlamasını ve süreyi değerlendirip modül başına bir anlık görüntü üretir.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// A snapshot read at 12:00:00 is reused until 12:00:20, so table changes made elsewhere show
    /// up to 20 seconds late unless force is passed or Invalidate runs.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(20);

    private IDbContextFactory<AppDbContext> _db;
    private LicenseClient _client;
    private InstallationIdentity _identity;
    private ILogger<LicenseManager> _log;
    /// <summary>
    /// Single-permit gate so only one LoadAsync runs at a time; it guards the reload, not the
    /// fast-path read of _cached.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Null means no snapshot yet or one discarded by Invalidate; _cachedAt is only meaningful
    /// while this is non-null.
    /// </summary>
    private ProductLicense? _cached;
    private DateTimeOffset _cachedAt;

    public LicenseManager(IDbContextFactory<AppDbContext> dbFactory, LicenseClient client,
        InstallationIdentity identity, ILogger<LicenseManager> log)
    {
        this._db = dbFactory;
        this._client = client;
        this._identity = identity;
        this._log = log;
    }

    /// <summary>Lisans durumu değişince tetiklenir (etkinleştirme, yenileme, bağ düşürme, süre sonu).</summary>
    public event Action? Changed;

    /// <summary>Anlık görüntü — kısa süre önbellekli (lisansı her kontrolde veritabanı ele almasın).</summary>
    public async Task<ProductLicense> GetAsync(bool force = false, CancellationToken ct = default)
    {
        // Fast path without the gate: an unforced call gets the cached snapshot while it is
        // younger than CacheTtl.
        if (!force && this._cached is not null
            && DateTimeOffset.UtcNow - this._cachedAt < LicenseManager.CacheTtl)
            return this._cached;

        // There is no cache recheck after the wait, so callers that missed the cache together each
        // reload in turn.
        await this._gate.WaitAsync(ct);
        try
        {
            this._cached = await this.LoadAsync(ct);
            // Stamped after the load completes, so the TTL counts from when the data was read, not
            // from when the request began.
            this._cachedAt = DateTimeOffset.UtcNow;
            return this._cached;
        }
        finally { this._gate.Release(); }
    }

    private async Task<ProductLicense> LoadAsync(CancellationToken ct)
    {
        var machine = this._identity.MachineHash;
        var vkn = await this._identity.ReadVknAsync(ct);

        // Identity problems are only collected here; evaluation still runs for every row, with the
        // missing values passed on as null.
        var problems = new List<string>();
        if (machine is null) problems.Add("Makine kimliği okunamadı. Lisans bu makineye bağlanamaz.");
        if (vkn is null) problems.Add("Vergi numarası okunamadı (Mikro lisans kaydı). Etkinleştirme yapılamaz.");

        await using var db = await this._db.CreateDbContextAsync(ct);
        // Read-only query, ordered by module so the snapshot's list order is stable between loads.
        var rows = await db.Licenses.AsNoTracking().OrderBy(l => l.Module).ToListAsync(ct);

        var now = DateTimeOffset.UtcNow;
        // One shared instant for all rows, so every module is judged against the same clock value.
        var list = rows.Select(row => LicenseManager.Evaluate(row, now, vkn, machine)).ToList();

        return new ProductLicense { Licenses = list, LocalVkn = vkn, LocalMachineHash = machine, Problems = problems };
    }

    /// <summary>
    /// Three outcomes: Invalid when the token fails verification (no Status), Dropped when the row
    /// has DroppedAt (Status still filled), otherwise Valid. Machine or tax-number mismatches only
    /// add problems, so Valid alone does not mean the binding matches.
    /// </summary>
    private static ModuleLicense Evaluate(InstalledLicense row, DateTimeOffset now, string? vkn, string? machine)
    {
        var problems = new List<string>();

        // Verification takes the current time, so an expired token ends here as Invalid with the
        // Expired message and never reaches LicenseEvaluator.
        var v = LicensePublicKeys.Verifier.Verify(row.Token, now);
        if (!v.IsValid)
        {
            problems.Add(v.Failure switch
            {
                TokenFailure.UnknownKey =>
                    "Lisans jetonu bu ürün sürümünün tanımadığı bir anahtarla imzalanmış — ürünü güncelleyin.",
                TokenFailure.Expired =>
                    "Lisans jetonunun ömrü dolmuş; yeni bir kod girin.",
                _ => $"Lisans jetonu doğrulanamadı ({v.Failure}); kodu yeniden girin.",
            });
            return new ModuleLicense { Module = row.Module, Kind = LicenseKind.Invalid, Row = row, Problems = problems };
        }

        // A missing identity is passed as an empty string rather than null.
        var status = LicenseEvaluator.Evaluate(v.Token!, now, vkn ?? "", machine ?? "");

        // Checked after the status is computed so a dropped entry still carries the token's status
        // alongside the drop reason.
        if (row.DroppedAt is not null)
        {
            problems.Add(row.DroppedReason ?? "Lisans bağı düşürüldü.");
            return new ModuleLicense { Module = row.Module, Kind = LicenseKind.Dropped, Status = status, Row = row, Problems = problems };
        }
        if (!status.MachineMatches)
            problems.Add("Lisans başka bir makineye bağlı. Kodu yeniden girerek bu sunucuya taşıyın.");
        if (!status.VknMatches)
            problems.Add("Lisans başka bir vergi numarasına bağlı. Unvan değişikliği için bize ulaşın.");

        return new ModuleLicense { Module = row.Module, Kind = LicenseKind.Valid, Status = status, Row = row, Problems = problems };
    }

    // --- Eylemler ------------------------------------------------------------

    /// <summary>
    /// Etkinleştirme/yenileme/taşıma: kod doğrulama → sunucuya <c>activate</c> → jeton imzası
    /// doğrulanırsa tabloya kaydet (aynı modülün eski satırı üstüne yazılır).
    /// </summary>
    public async Task<(bool Ok, string Message)> ActivateAsync(string codeInput, CancellationToken ct = default)
    {
        // Normalization comes first; an empty input gets its own message, every other code error
        // the generic one, and only the normalized code is sent and stored.
        if (!LicenseCode.TryNormalize(codeInput, out var code, out var codeError))
        {
            return (false, codeError switch
            {
                CodeError.Empty => "Kod boş.",
                _ => "Kod geçersiz ya da süresi dolmuş. Kodu kontrol edip yeniden girin.",
            });
        }

        // Unlike LoadAsync, a missing identity part stops activation here before the server is
        // contacted.
        var (vkn, machine, identityError) = await this.RequireIdentityAsync(ct);
        if (identityError is not null) return (false, identityError);

        // The null-forgiving operators rely on RequireIdentityAsync returning both values whenever
        // its error is null.
        var result = await this._client.ActivateAsync(
            code, vkn!, machine!, UpgradeService.AppVersion, ct);
        if (!result.Ok || result.Data is null)
            return (false, result.Message ?? "Etkinleştirme başarısız.");

        /* Jeton modülü dürüst kaynak — modül jetondan okunur. */
        var verified = LicensePublicKeys.Verifier.Verify(result.Data.Token, DateTimeOffset.UtcNow);
        // A token from an unknown key or already expired is rejected before anything is written to
        // the table.
        if (!verified.IsValid)
            return (false, $"Sunucudan gelen lisans doğrulanamadı ({verified.Failure}); ürünü " +
                           "güncelleyin ya da bize ulaşın.");
        var module = verified.Token!.License.Module;

        await using var db = await this._db.CreateDbContextAsync(ct);
        // Tracked query so edits to an existing row are saved; the table holds one row per module,
        // and re-activating a module overwrites its row.
        var row = await db.Licenses.FirstOrDefaultAsync(l => l.Module == module, ct);
        if (row is null)
        {
            row = new InstalledLicense { Module = module };
            db.Licenses.Add(row);
        }
        // Clearing the drop and controls-stopped markers lets a re-entered code restore a dropped
        // or expired module, and the check fields are reset to a fresh "ok".
        row.Code = code;
        row.Token = result.Data.Token;
        row.ActivatedAt = DateTime.UtcNow;
        row.DroppedAt = null;
        row.DroppedReason = null;
        row.ControlsStoppedAt = null;
        row.LastCheckAt = DateTime.UtcNow;
        row.LastCheckStatus = "ok";
        row.LastCheckDetail = "etkinleştirme";
        await db.SaveChangesAsync(ct);

        this._log.LogInformation("Lisans etkinleştirildi: {Module} · {Plan} · bitiş {TermEnd:yyyy-MM-dd}",
            module, result.Data.Plan, result.Data.TermEnd);
        // Runs after SaveChanges so the reload triggered by Changed subscribers sees the new row.
        this.Invalidate();
        // TermEnd is shown in local time as dd.MM.yyyy, with module and plan names passed through
        // the display-label helpers.
        return (true, $"{LicenseManager.ModuleLabel(module)} lisansı etkin: " +
                      $"{LicenseManager.PlanLabel(result.Data.Plan)} · bitiş {result.Data.TermEnd.ToLocalTime():dd.MM.yyyy}");
    }

    /// <summary>
    /// Bu sunucunun kimliği — bağlanılan veritabanının vergi numarası ve makine kimliği.
    /// Kimlik okunamazsa lisansın bu sunucuya bağlanamadığını açıklayan hata döner.
    /// </summary>
    private async Task<(string? Vkn, string? MachineHash, string? Error)> RequireIdentityAsync(CancellationToken ct)
    {
        // The machine is checked first, so the tax number is not read when the machine hash is
        // already missing.
        var machine = this._identity.MachineHash;
        if (machine is null)
            return (null, null, "Makine kimliği okunamadı; lisans bağlanamaz.");
        var vkn = await this._identity.ReadVknAsync(ct);
        if (vkn is null)
            return (null, null, "Vergi numarası okunamadı (Mikro lisans kaydı); etkinleştirme yapılamaz.");
        return (vkn, machine, null);
    }

    /// <summary>
    /// Sunucuya jeton sor (check): yenilenmiş jeton geldiyse kaydet; <c>rebind_required</c> /
    /// <c>vkn_changed</c> / <c>revoked</c> → bağ düşür. Son kontrol bilgisi her durumda güncellenir.
    /// </summary>
    public async Task<(string Status, string Message)> CheckNowAsync(CancellationToken ct = default)
    {
        await using var db = await this._db.CreateDbContextAsync(ct);
        // Dropped rows are excluded; only ActivateAsync clears DroppedAt and brings them back.
        var rows = await db.Licenses.Where(l => l.DroppedAt == null).ToListAsync(ct);
        if (rows.Count == 0) return ("none", "Kontrol edilecek lisans yok.");

        var machine = this._identity.MachineHash;
        var vkn = await this._identity.ReadVknAsync(ct);
        // A missing identity skips the whole check with no writes and no Invalidate.
        if (machine is null || vkn is null) return ("skipped", "Kimlik okunamadığı için kontrol yapılmadı.");

        // Ends as the status of the last processed row that was neither ok nor renewed. For
        // example, an unreachable row followed by a revoked one leaves "revoked".
        var worst = "ok";
        var messages = new List<string>();

        foreach (var row in rows)
        {
            var v = LicensePublicKeys.Verifier.Verify(row.Token, DateTimeOffset.UtcNow);
            // Rows whose stored token no longer verifies are skipped without touching their check
            // fields.
            if (!v.IsValid) continue;

            // Sends the tax number, module, machine hash and the stored token's IssuedAt.
            var r = await this._client.CheckAsync(vkn, row.Module, machine, v.Token!.License.IssuedAt, ct);

            row.LastCheckAt = DateTime.UtcNow;
            if (!r.Ok || r.Data is null)
            {
                // Status is "unreachable" when the server could not be reached, otherwise the
                // server's error code, falling back to "error".
                row.LastCheckStatus = r.Unreachable ? "unreachable" : (r.Error ?? "error");
                row.LastCheckDetail = r.Message;
                worst = row.LastCheckStatus;
                messages.Add($"{LicenseManager.ModuleLabel(row.Module)}: {r.Message}");
                continue;
            }

            var status = r.Data.Status;
            row.LastCheckStatus = status;
            row.LastCheckDetail = r.Data.Reason;

            switch (status)
            {
                // A renewal replaces the token only when one was sent; "renewed" without a token
                // leaves the row unchanged and adds no message.
                case "renewed" when !string.IsNullOrEmpty(r.Data.Token):
                    row.Token = r.Data.Token;
                    /* Yenilemeyle kontroller kendiliğinden geri gelir (süre sonu durmuşsa). */
                    row.ControlsStoppedAt = null;
                    this._log.LogInformation("Lisans yenilendi: {Module}", row.Module);
                    messages.Add($"{LicenseManager.ModuleLabel(row.Module)}: yenilenmiş lisans indirildi.");
                    break;
                // The drop cases only mark the row; Evaluate then reports it as Dropped with this
                // reason, and revocation appends the server's reason when one is given.
                case "rebind_required":
                    LicenseManager.Drop(row, "Lisans başka bir makineye taşındı. Bu sunucuda kullanmak için kodu yeniden girin.");
                    break;
                case "vkn_changed":
                    LicenseManager.Drop(row, "Vergi numarası değişti. Lisansı yeniden bağlamak için kodu girin; unvan değişikliği için bize ulaşın.");
                    break;
                case "revoked":
                    LicenseManager.Drop(row, $"Lisans iptal edildi{(string.IsNullOrWhiteSpace(r.Data.Reason) ? "." : ": " + r.Data.Reason)}");
                    break;
            }
            // Any status outside ok and renewed becomes worst and reports the row's DroppedReason,
            // which the drop cases above have just set.
            if (status is not ("ok" or "renewed"))
            {
                worst = status;
                messages.Add($"{LicenseManager.ModuleLabel(row.Module)}: {row.DroppedReason}");
            }
        }

        // One SaveChanges after the loop writes the updates for all checked rows together.
        await db.SaveChangesAsync(ct);
        this.Invalidate();
        // Messages are joined with spaces; with none, the license is reported as current.
        return (worst, messages.Count == 0 ? "Lisans güncel." : string.Join(" ", messages));
    }

    /// <summary>
    /// Süre sonu: etkin kontrolleri ve derlenmiş kuralları kapat, nedeni ihlal kaydına yaz ve
    /// lisans satırında kontrollerin durdurulduğunu işaretle.
    /// </summary>
    public async Task<int> EnforceExpiryAsync(CancellationToken ct = default)
    {
        // Forced reload so the decision uses the table as it is now, not a snapshot up to 20
        // seconds old.
        var snapshot = await this.GetAsync(force: true, ct);
        var core = snapshot.Core;
        // Acts once per expiry: returns 0 when there is no core license, it is not Valid, its
        // phase is not Expired, or controls are already marked stopped.
        if (core is null || core.Kind != LicenseKind.Valid || core.Status!.Phase != LicensePhase.Expired
            || core.Row.ControlsStoppedAt is not null)
            return 0;

        await using var db = await this._db.CreateDbContextAsync(ct);
        // Tracked so each rule's flag and timestamp are saved below; their count is the method's
        // result.
        var active = await db.ControlRules.Where(r => r.IsActive).ToListAsync(ct);
        foreach (var r in active)
        {
            r.IsActive = false;
            r.UpdatedAt = DateTime.UtcNow;
        }
        /* Uygulanmış bir şey kalmasın — bu bizim kendi veritabanımız, ana yazılıma dokunmuyoruz. */
        await db.CompiledRules.Where(c => c.IsActive).ExecuteUpdateAsync(u => u.SetProperty(c => c.IsActive, false), ct);
        // The violation entry records how many controls stopped and the license's hard end date,
        // not tied to any company.
        db.Violations.Add(new Violation
        {
            CompanyCode = "",
            RuleName = "Lisans",
            Message = $"{active.Count} kontrol lisans süresi dolduğu için durduruldu (bitiş " +
                      $"{core.Status.HardEnd.ToLocalTime():dd.MM.yyyy}). Yeni kod girilince aynen geri gelir.",
            OccurredAt = DateTime.UtcNow,
            Operation = 0,
        });

        // The stop marker goes on the RecordControls row; ActivateAsync and a renewal in
        // CheckNowAsync clear it again.
        var record = await db.Licenses.FirstAsync(l => l.Module == "RecordControls", ct);
        record.ControlsStoppedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);

        this._log.LogWarning("Lisans süresi doldu: {Count} kontrol durduruldu.", active.Count);
        this.Invalidate();
        // The number of control rules switched off, 0 when none were active.
        return active.Count;
    }

    /// <summary>Yeni kontrol tanımlamaya izin var mı?</summary>
    public async Task<(bool Allowed, string? Problem)> CanAddControlAsync(string companyCode, CancellationToken ct = default)
    {
        // Uses the cached snapshot, so the decision may lag table changes by up to CacheTtl.
        var snapshot = await this.GetAsync(ct: ct);
        if (!snapshot.IsUsable)
            return (false, "Lisans geçerli değil; yeni kontrol tanımlanamaz.");
        var status = snapshot.Status!;
        // On plans limited to own companies, the company's tax number is compared with the
        // license's, and AllowsCompany decides.
        if (status.OwnCompaniesOnly)
        {
            /* Standart: yalnız lisanslı şirketin (ana şirket = bu sunucunun bağlı olduğu şirket) kayıtları. */
            var ownCompany = await this._identity.CompanyHasVknAsync(companyCode, status.Vkn, ct);
            if (!status.AllowsCompany(ownCompany))
                return (false, $"{LicenseManager.PlanLabel(status.Plan)} lisansı yalnızca ana şirkette (vergi no " +
                               $"{status.Vkn}) kontrol tanımlar; {companyCode} şirketinin vergi numarası " +
                               "farklı. Bütün veritabanları için Premium gerekir.");
        }

        await using var db = await this._db.CreateDbContextAsync(ct);
        // Counts every control rule, active or not and across all companies; the total goes to
        // AllowsAnotherControl and, on refusal, is quoted with ControlLimit.
        var count = await db.ControlRules.CountAsync(ct);
        return status.AllowsAnotherControl(count)
            ? (true, null)
            : (false, $"{LicenseManager.PlanLabel(status.Plan)} lisansı en fazla {status.ControlLimit} kontrol tanımlamaya " +
                      $"izin veriyor; şu an {count} tanım var.");
    }

    /// <summary>
    /// Only sets fields on the caller's tracked entity; the caller's SaveChanges persists them.
    /// </summary>
    private static void Drop(InstalledLicense row, string reason)
    {
        row.DroppedAt = DateTime.UtcNow;
        row.DroppedReason = reason;
    }

    /// <summary>
    /// Discards the snapshot so the next GetAsync reloads, then raises Changed synchronously on the
    /// calling thread.
    /// </summary>
    private void Invalidate()
    {
        this._cached = null;
        this.Changed?.Invoke();
    }

    /// <summary>Plan adının müşteriye gösterilen Türkçesi — tek kaynak (metinler Türkçe, ürün standardı).</summary>
    public static string PlanLabel(string plan) => plan switch
    {
        "Free" => "Ücretsiz",
        "Standard" => "Standart",
        "Premium" => "Premium",
        _ => plan,
    };

    /// <summary>
    /// The enum overload goes through ToString so enum members share the string mapping.
    /// </summary>
    public static string PlanLabel(LicensePlan plan) => LicenseManager.PlanLabel(plan.ToString());

    /// <summary>Modül kimliğinin gösterim adı.</summary>
    public static string ModuleLabel(string module) => module switch
    {
        "RecordControls" => "Kayıt Kontrol",
        "Notifications" => "Bildirim",
        "Tasks" => "Görev Yönetimi",
        _ => module,
    };
}
