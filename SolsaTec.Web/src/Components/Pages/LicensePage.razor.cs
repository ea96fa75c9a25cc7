/*
 * Renders the license page as a hand-built Blazor render tree for users in the Manager role,
 * working from a snapshot `L` that it reads from `LicenseManager`. On init the page subscribes to
 * `Changed` and loads a snapshot. Each later `Changed` event reloads the snapshot and re-renders.
 * The page can activate a typed code or run an immediate check. The `Activating` and `Checking`
 * flags together form `Busy`, which blocks a second action and disables the controls while one
 * runs. Module keys stay masked until toggled per module. `Dispose` removes the event
 * subscription.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using MudBlazor;
using SolsaTec.Licensing;
using SolsaTec.Licensing.Codes;
using SolsaTec.Web.Licensing;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Components.Pages;

/// <summary>
/// Only authenticated users in the Manager role can reach the `/license` route.
/// </summary>
[Authorize(Roles = "Manager")]
[Route("/license")]
public class LicensePage : ComponentBase, IDisposable
{
    /// <summary>
    /// Read only for `SiteUrl`, the target of the how-to link.
    /// </summary>
    [Inject] private IOptions<LicenseOptions> LicenseOptions { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Converts stored UTC times to the client's local time before they are formatted in `Local`.
    /// </summary>
    [Inject] private ClientClock Clock { get; set; } = default!;

    [Inject] private LicenseManager Licenses { get; set; } = default!;

    // Hangi modüllerin anahtarı gösteriliyor. Varsayılan hepsi gizli.
    private readonly HashSet<string> Shown = [];

    /// <summary>
    /// Holds the current license snapshot. It is null until the first `GetAsync` finishes, and in
    /// that state the page shows only a progress bar. Members using `L!` are reached only while
    /// rendering with `L` set.
    /// </summary>
    private ProductLicense? L;

    /// <summary>
    /// Two-way bound to the code input through `oninput`, so it changes on every keystroke.
    /// </summary>
    private string? CodeInput;
    /// <summary>
    /// Holds the message from the last activation attempt. When it is null, no note is rendered
    /// under the input.
    /// </summary>
    private string? CodeHint;
    /// <summary>
    /// Picks the note's CSS class: `bad` after a failed activation, `info` after a successful one.
    /// </summary>
    private bool CodeHintBad;

    private bool Activating;
    private bool Checking;

    /// <summary>
    /// `Remove` returns false when the module is absent, so a single call flips visibility: a
    /// hidden key becomes shown and a shown key becomes hidden.
    /// </summary>
    private void Toggle(string module)
    {
        if (!Shown.Remove(module))
            Shown.Add(module);
    }

    // ----- Durum -------------------------------------------------

    private bool Busy => Activating || Checking;

    // ----- Yaşam döngüsü ----------------------------------------

    protected override async Task OnInitializedAsync()
    {
        // The page subscribes before the first await, so a change raised while the initial load is
        // pending still reaches `OnChanged`.
        Licenses.Changed += OnChanged;

        L = await Licenses.GetAsync(force: true);
    }

    private void OnChanged()
    {
        // `Changed` may fire outside the renderer's context, so the reload is marshalled through
        // `InvokeAsync`. The returned task is discarded because an event handler cannot await it.
        _ = InvokeAsync(async () =>
        {
            L = await Licenses.GetAsync();
            // Needed because this update does not come from a UI event, so Blazor would not
            // re-render on its own.
            StateHasChanged();
        });
    }

    /// <summary>
    /// Without this the manager's event keeps a reference to the disposed page and keeps calling
    /// `OnChanged` on it.
    /// </summary>
    public void Dispose() => Licenses.Changed -= OnChanged;

    // ----- Görünüm -----------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Lisans — SolsaTec")));
        b.CloseComponent();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "fs-page");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "fs-toolbar");
        b.AddMarkupContent(7, "<h1>Lisans</h1>");
        // The plan label appears in the toolbar only when the snapshot carries a status.
        if (L?.Status is { } status)
        {
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "fs-toolbar-note");
            b.AddContent(10, LicenseManager.PlanLabel(status.Plan));
            b.CloseElement();
        }
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "fs-toolbar-right");
        b.OpenElement(13, "button");
        b.AddAttribute(14, "type", "button");
        b.AddAttribute(15, "class", "fs-btn");
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckNowAsync));
        // Disabled during any action, and also when no license row is stored (including before
        // loading), since there is nothing to check.
        b.AddAttribute(17, "disabled", Busy || L?.Row is null);
        b.AddContent(18, Checking ? "Kontrol ediliyor…" : "Şimdi kontrol et");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (L is null)
        {
            b.OpenComponent<MudProgressLinear>(19);
            b.AddComponentParameter(20, "Indeterminate", true);
            b.AddComponentParameter(21, "Color", Color.Primary);
            b.CloseComponent();
        }
        else
        {
            RenderVerdict(b);

            // Shows one warning note per problem: page-level problems first, then each module
            // license's problems in list order.
            foreach (var problem in L.Problems.Concat(L.Licenses.SelectMany(l => l.Problems)))
            {
                b.OpenElement(22, "div");
                b.AddAttribute(23, "class", "fs-note warn");
                b.OpenElement(24, "span");
                b.AddContent(25, problem);
                b.CloseElement();
                b.CloseElement();
            }

            // The how-to card with the site link appears only when the license is not usable.
            if (!L.IsUsable)
                RenderHowTo(b);

            RenderCodeEntry(b);

            // The module table is skipped when there are no licenses to list.
            if (L.Licenses.Count > 0)
                RenderModules(b);
        }

        b.CloseElement();
    }

    private void RenderVerdict(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card fs-verdict " + VerdictClass);

        b.OpenElement(2, "svg");
        b.AddAttribute(3, "width", "18");
        b.AddAttribute(4, "height", "18");
        b.AddAttribute(5, "viewBox", "0 0 24 24");
        b.AddAttribute(6, "fill", "none");
        b.AddAttribute(7, "stroke", "currentColor");
        b.AddAttribute(8, "stroke-width", "2.3");
        b.AddAttribute(9, "stroke-linecap", "round");
        b.AddAttribute(10, "stroke-linejoin", "round");
        if (VerdictClass == "ok")
            b.AddMarkupContent(11, "<path d=\"M20 6 9 17l-5-5\"></path>");
        else
            b.AddMarkupContent(12, "<path d=\"M12 8v5\"></path><path d=\"M12 17h.01\"></path><circle cx=\"12\" cy=\"12\" r=\"9\"></circle>");
        b.CloseElement();
        b.AddMarkupContent(13, "\n");

        b.OpenElement(14, "div");
        b.OpenElement(15, "strong");
        b.AddContent(16, VerdictTitle);
        b.CloseElement();
        // `VerdictText` is empty only for a plainly valid license, and then the span is omitted.
        if (VerdictText.Length > 0)
        {
            b.OpenElement(17, "span");
            b.AddContent(18, VerdictText);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderHowTo(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.OpenElement(2, "div");
        b.AddMarkupContent(3, "<strong>Lisans kodu nasıl alınır?</strong>\n");
        b.OpenElement(4, "p");
        b.AddAttribute(5, "class", "fs-page-sub");
        b.AddMarkupContent(6, "Ücretsiz ya da Premium lisans kodu ");
        b.OpenElement(7, "a");
        b.AddAttribute(8, "href", LicenseOptions.Value.SiteUrl);
        b.AddAttribute(9, "target", "_blank");
        b.AddAttribute(10, "rel", "noopener");
        b.AddContent(11, "SolsaTec sitesinden");
        b.CloseElement();
        b.AddMarkupContent(12, " alınır; e-posta adresinize\ngönderilir. Gelen kodu aşağıdaki alana girin.\n");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderCodeEntry(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.AddMarkupContent(2, "<div><strong>Lisans kodu gir</strong>\n<p class=\"fs-page-sub\">Lisans kodunu buraya girin.</p></div>\n");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "fs-lic-entry");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "fs-searchbox fs-lic-code");
        b.OpenElement(7, "input");
        b.AddAttribute(8, "placeholder", "kodu buraya yapıştırın");
        b.AddAttribute(9, "spellcheck", "false");
        b.AddAttribute(10, "autocomplete", "off");
        b.AddAttribute(11, "disabled", Busy);
        b.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCodeKey));
        // Manual binding: `value` shows `CodeInput`, and the `oninput` binder writes each
        // keystroke back. `SetUpdatesAttributeName` tells the renderer that this event updates
        // `value`, so a re-render does not overwrite what the user is typing.
        b.AddAttribute(13, "value", BindConverter.FormatValue(CodeInput));
        b.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, value => CodeInput = value, CodeInput));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(15, "\n");

        b.OpenElement(16, "button");
        b.AddAttribute(17, "type", "button");
        b.AddAttribute(18, "class", "fs-btn primary");
        b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateAsync));
        // Disabled during any action and while the code is empty or whitespace only.
        b.AddAttribute(20, "disabled", Busy || string.IsNullOrWhiteSpace(CodeInput));
        b.AddContent(21, Activating ? "Etkinleştiriliyor…" : "Etkinleştir");
        b.CloseElement();

        b.CloseElement();

        if (CodeHint != null)
        {
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "fs-note " + (CodeHintBad ? "bad" : "info"));
            b.OpenElement(24, "span");
            b.AddContent(25, CodeHint);
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderModules(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "fs-kv");
        b.AddMarkupContent(4, "<span>Vergi numarası</span>");
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "fs-num");
        // `L!` holds because `RenderModules` is only called once `L` is loaded. A missing local
        // tax number shows as "okunamadı".
        b.AddContent(7, L!.LocalVkn ?? "okunamadı");
        b.CloseElement();
        b.CloseElement();

        foreach (var ml in L.Licenses)
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "fs-kv");

            b.OpenElement(10, "span");
            b.AddContent(11, LicenseManager.ModuleLabel(ml.Module));
            b.CloseElement();
            b.AddMarkupContent(12, "\n");

            b.OpenElement(13, "span");

            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", "fs-num");
            // A fixed mask is shown unless the module is in `Shown`; only then is the stored code
            // formatted and displayed.
            b.AddContent(16, Shown.Contains(ml.Module) ? LicenseCode.Format(ml.Row.Code) : "•••••-•••••-•••••-•••••");
            b.CloseElement();
            b.AddMarkupContent(17, "\n");

            b.OpenElement(18, "button");
            b.AddAttribute(19, "type", "button");
            b.AddAttribute(20, "class", "fs-btn small");
            b.AddAttribute(21, "style", "margin:0 10px 0 6px");
            // The `foreach` variable is fresh on every iteration, so each button's lambda toggles
            // its own module.
            b.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(ml.Module)));
            b.AddContent(23, Shown.Contains(ml.Module) ? "Gizle" : "Göster");
            b.CloseElement();

            if (ml.Status is { } s)
            {
                b.AddContent(24, LicenseManager.PlanLabel(s.Plan));
                b.AddContent(25, " · ");
                // Checks run in order. Dropped wins over any phase. Expired shows the hard end
                // date. Grace shows the hard end date and the remaining days. Any other phase
                // shows the term end date and its days. Day counts are clamped at zero, so a
                // `DaysToTermEnd` of -2 displays as "0 gün".
                if (ml.Kind == LicenseKind.Dropped)
                {
                    b.AddContent(26, "bağ düştü");
                }
                else if (s.Phase == LicensePhase.Expired)
                {
                    b.AddContent(27, "süresi doldu (");
                    b.AddContent(28, Local(s.HardEnd));
                    b.AddContent(29, ")");
                }
                else if (s.Phase == LicensePhase.Grace)
                {
                    b.AddContent(30, "ek süre ");
                    b.AddContent(31, Local(s.HardEnd));
                    b.AddContent(32, " · ");
                    b.AddContent(33, Math.Max(0, s.DaysToHardEnd));
                    b.AddContent(34, " gün");
                }
                else
                {
                    b.AddContent(35, "bitiş ");
                    b.AddContent(36, Local(s.TermEnd));
                    b.AddContent(37, " · ");
                    b.AddContent(38, Math.Max(0, s.DaysToTermEnd));
                    b.AddContent(39, " gün");
                }
            }
            else
            {
                // A module without a status could not be verified, so no plan or dates can be
                // shown.
                b.AddContent(40, "doğrulanamadı");
            }

            // The last check time, with time of day, and its mapped result are shown only after at
            // least one check.
            if (ml.Row.LastCheckAt is DateTime checkedAt)
            {
                b.OpenElement(41, "span");
                b.AddAttribute(42, "class", "dim");
                b.AddAttribute(43, "style", "opacity:.7");
                b.AddContent(44, " · kontrol ");
                b.AddContent(45, Local(checkedAt, true));
                b.AddContent(46, " · ");
                b.AddContent(47, CheckLabel(ml.Row.LastCheckStatus));
                b.CloseElement();
            }

            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    // ----- Durum özeti -------------------------------------------

    private string VerdictClass
    {
        get
        {
            if (!L!.IsUsable) return "todo";
            return L.Status!.Phase != LicensePhase.Grace && !L.Status.RenewalWarning ? "ok" : "todo";
        }
    }

    /// <summary>
    /// Missing, invalid and dropped kinds are handled first. Next come a machine or tax number
    /// mismatch, and only then the phase. A Grace license therefore gets a title naming its hard
    /// end date.
    /// </summary>
    private string VerdictTitle => L!.Kind switch
    {
        LicenseKind.None => "Lisans yok.",
        LicenseKind.Invalid => "Lisans jetonu doğrulanamıyor.",
        LicenseKind.Dropped => "Lisans bağı düştü.",
        _ when !L.Status!.MachineMatches || !L.Status.VknMatches => "Lisans bu kuruluma ait değil.",
        _ => L.Status.Phase switch
        {
            LicensePhase.Grace =>
                $"Dönem bitti, ek süredesiniz: kontroller {Local(L.Status.HardEnd)} tarihinde durur.",
            LicensePhase.Expired => "Lisans süresi doldu — kontroller durduruldu.",
            _ when L.Status.RenewalWarning =>
                $"Lisans {L.Status.DaysToTermEnd} gün sonra bitiyor.",
            _ => "Lisans geçerli.",
        },
    };

    /// <summary>
    /// Follows the same order as `VerdictTitle`, but checks the machine before the tax number. When
    /// both differ, the move-to-this-server hint is shown.
    /// </summary>
    private string VerdictText => L!.Kind switch
    {
        LicenseKind.None => "Uygulama kilitli. Siteden aldığınız lisans kodunu girin.",
        LicenseKind.Invalid => "Yeni bir kod girin. Sorun sürerse ürünü güncelleyin.",
        LicenseKind.Dropped => "Kodu yeniden girerek bu sunucuya bağlayın.",
        _ when !L.Status!.MachineMatches => "Kodu yeniden girerek lisansı bu sunucuya taşıyın; eski sunucudaki bağ düşer.",
        _ when !L.Status.VknMatches => "Vergi numarası değişmiş. Unvan değişikliği için bize ulaşın.",
        _ => L.Status.Phase switch
        {
            LicensePhase.Grace => "Yenileme kodunu girin; dönem kaldığı yerden devam eder, gün kaybı olmaz.",
            LicensePhase.Expired => "Tanımlar yerinde; yeni kod girilince kontroller aynen geri gelir. Devir dosyası her zaman indirilebilir.",
            _ when L.Status.RenewalWarning => "Yenileme kodunu şimdi girebilirsiniz; yeni dönem mevcut bitişten başlar.",
            _ => "",
        },
    };

    // ----- Eylemler ----------------------------------------------

    private async Task ActivateAsync()
    {
        // Ignores a second trigger, such as a repeated Enter press, while any action runs.
        if (Busy) return;
        Activating = true;
        // Clears the previous outcome so a stale hint is not shown during the new attempt.
        CodeHint = null;
        try
        {
            var (ok, message) = await Licenses.ActivateAsync(CodeInput);
            // The manager's message is shown on both success and failure, and `ok` selects its
            // styling.
            CodeHint = message;
            CodeHintBad = !ok;
            if (ok)
            {
                // The input is cleared only on success, so a rejected code stays in the box for
                // editing.
                CodeInput = null;
                Snackbar.Add("Lisans etkinleştirildi.", Severity.Success);
                L = await Licenses.GetAsync(force: true);
            }
        }
        finally { Activating = false; }
    }

    private async Task CheckNowAsync()
    {
        if (Busy) return;
        Checking = true;
        try
        {
            var (status, message) = await Licenses.CheckNowAsync();
            // Only the statuses `ok` and `renewed` count as success, and anything else raises a
            // warning. Either way the message stays visible for 5000 ms.
            Snackbar.Add(message,
                status is "ok" or "renewed" ? Severity.Success : Severity.Warning,
                o => o.VisibleStateDuration = 5000);
            // Reloads the snapshot so the page reflects the check result.
            L = await Licenses.GetAsync(force: true);
        }
        finally { Checking = false; }
    }

    /// <summary>
    /// Pressing Enter in the input submits the code the same way the Activate button does, and
    /// other keys do nothing.
    /// </summary>
    private Task OnCodeKey(KeyboardEventArgs e)
        => e.Key == "Enter" ? ActivateAsync() : Task.CompletedTask;

    // ----- Biçim ---------------------------------------------------

    private string Local(DateTimeOffset utc, bool withTime = false)
    {
        // Converts the value to a UTC `DateTime` for the clock, then formats it day-first. With
        // `withTime` it adds 24-hour time, for example `05.03.2025 14:07`.
        var t = Clock.ToLocal(utc.UtcDateTime);
        return t.ToString(withTime ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy");
    }

    private string Local(DateTime utc, bool withTime = false)
        => Local(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)), withTime);

    /// <summary>
    /// Maps known check status strings to Turkish labels. Null shows a dash, and an unknown status
    /// is displayed unchanged.
    /// </summary>
    private static string CheckLabel(string? status) => status switch
    {
        "ok" => "güncel",
        "renewed" => "yenilendi",
        "unreachable" => "sunucuya ulaşılamadı",
        "rebind_required" => "makine değişti",
        "vkn_changed" => "VKN değişti",
        "revoked" => "iptal edildi",
        null => "—",
        var x => x,
    };
}
