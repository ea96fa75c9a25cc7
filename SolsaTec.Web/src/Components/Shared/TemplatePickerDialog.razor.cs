/*
 * A MudBlazor dialog for picking a company and a set of ready-made control templates from a static
 * catalog, and creating one control rule per chosen template. The render tree is built by hand in
 * three fragments: a title, a body with company and table selects and the catalog grouped by
 * table, and an action bar. OnInitializedAsync reads the license plan and premium flag and picks
 * the starting company. Row clicks fill Selected, and AddAsync walks the picked templates, asks
 * the license manager before each one, gives each a unique name, saves it and records the outcome
 * in Results. The dialog closes with the count of added controls, either on its own when nothing
 * failed or through the close button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Licensing.Tokens;
using SolsaTec.Web.Licensing;
using SolsaTec.Web.Services;
using MudBlazor;

namespace SolsaTec.Web.Components.Shared;

// Oluşturma ekranının "hazır kontroller" dialogu.
public class TemplatePickerDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the MudBlazor dialog host; used to close the dialog and hand back Added as the
    /// result.
    /// </summary>
    [CascadingParameter] IMudDialogInstance Dialog { get; set; } = default!;

    /// <summary>
    /// Options of the company select; when there is exactly one and no InitialCompany is given, it
    /// is preselected.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<MikroCompany> Companies { get; set; } = Array.Empty<MikroCompany>();

    // Açılırken hangi şirket seçili gelsin (oluşturma ekranında zaten bir
    // şirket varsa buradan geçiriyoruz).
    [Parameter] public string? InitialCompany { get; set; }

    [Inject] LicenseManager Licenses { get; set; } = default!;
    [Inject] IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
    [Inject] ControlRuleService ControlRules { get; set; } = default!;

    /// <summary>
    /// Plan only feeds the title label; PremiumAllowed both marks premium tags as locked and makes
    /// AddAsync refuse a selection containing premium templates.
    /// </summary>
    LicensePlan? Plan;
    bool PremiumAllowed;

    /// <summary>
    /// Null means no company is chosen, which disables row toggles, the group buttons and the add
    /// button.
    /// </summary>
    string? Company;
    /// <summary>
    /// "all" is a sentinel for no table filter, checked by Visible.
    /// </summary>
    string Table = "all";
    /// <summary>
    /// Holds template keys, compared ordinally; it is emptied on a company change and after each
    /// add run.
    /// </summary>
    readonly HashSet<string> Selected = new(StringComparer.Ordinal);
    bool Busy;
    /// <summary>
    /// Accumulates successful saves over every add run while the dialog is open; returned as the
    /// dialog result and switches the cancel label to "Kapat".
    /// </summary>
    int Added;

    // Şablon kimliği -> (başarılı mı?, satırda görünen neden).
    readonly Dictionary<string, (bool Ok, string? Reason)> Results = new(StringComparer.Ordinal);
    /// <summary>
    /// Warning shown under the list; null hides it.
    /// </summary>
    string? Notice;

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match nodes; loops reuse
    /// the same numbers on each iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "max-width:920px;");
        builder.AddAttribute(2, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddAttribute(9, "DialogContent", new RenderFragment(RenderContent));
        builder.AddAttribute(90, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "fs-sec-head");
        b.AddMarkupContent(5, "<span class=\"fs-sec-title\">Hazır kontroller</span>\n            ");
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "fs-hint");
        // Empty until OnInitializedAsync has set Plan, or when the license status carries no plan.
        b.AddContent(8, Plan is { } plan ? LicenseManager.PlanLabel(plan) + " lisans" : "");
        b.CloseElement();
        b.CloseElement();
    }

    void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "fs-picker");

        // Üst şerit: şirket, tablo ve seçili sayısı.
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "fs-picker-search");

        b.OpenElement(14, "select");
        b.AddAttribute(15, "class", "fs-select");
        b.AddAttribute(16, "style", "min-width:260px");
        // One-way value plus onchange instead of a binding; OnCompanyChanged does the state reset
        // a plain binding would skip.
        b.AddAttribute(17, "value", Company);
        b.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCompanyChanged));
        b.AddAttribute(19, "disabled", Busy);
        b.OpenElement(20, "option");
        // The first option has an empty value, which OnCompanyChanged turns into a null Company.
        b.AddAttribute(21, "value");
        b.AddMarkupContent(22, "Şirket seçin…");
        b.CloseElement();
        foreach (var c in Companies)
        {
            b.OpenElement(23, "option");
            b.AddAttribute(24, "value", c.Code);
            b.AddContent(25, c.Label);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(26, "\n                ");

        b.OpenElement(27, "select");
        b.AddAttribute(28, "class", "fs-select");
        b.AddAttribute(29, "style", "min-width:240px");
        b.AddAttribute(30, "value", Table);
        b.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTableChanged));
        b.AddAttribute(32, "disabled", Busy);
        b.OpenElement(33, "option");
        b.AddAttribute(34, "value", "all");
        b.AddMarkupContent(35, "Tüm tablolar (");
        // Counts are recomputed from the catalog on every render; a table with three templates
        // shows as "name (3)".
        b.AddContent(36, ControlTemplateCatalog.All.Count);
        b.AddContent(37, ")");
        b.CloseElement();
        foreach (var table in ControlTemplateCatalog.Tables)
        {
            b.OpenElement(38, "option");
            b.AddAttribute(39, "value", table);
            b.AddContent(40, table);
            b.AddContent(41, " (");
            b.AddContent(42, ControlTemplateCatalog.All.Count(x => x.Table == table));
            b.AddContent(43, ")");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(44, "\n                ");

        b.OpenElement(45, "span");
        b.AddAttribute(46, "class", "fs-hint");
        b.AddContent(47, Selected.Count);
        b.AddMarkupContent(48, " seçili");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(49, "\n\n\n            ");

        // Tabloya göre gruplanmış şablon listesi.
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "fs-picker-body");
        // With a table filter there is only one group; with "all" the groups follow the catalog's
        // order of first appearance.
        foreach (var group in Visible.GroupBy(g => g.Table))
        {
            b.OpenElement(52, "div");
            b.AddAttribute(53, "class", "fs-tpl-group");
            b.OpenElement(54, "span");
            b.AddAttribute(55, "class", "fs-tpl-table");
            b.AddContent(56, group.Key);
            b.CloseElement();
            b.AddMarkupContent(57, "\n                        ");
            b.OpenElement(58, "button");
            b.AddAttribute(59, "type", "button");
            b.AddAttribute(60, "class", "fs-btn small");
            // The lambda captures this group's key, so each group's button acts only on its own
            // table.
            b.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAll(group.Key)));
            b.AddAttribute(62, "disabled", Company == null || Busy);
            // The label flips to "Seçimi kaldır" once every template in the group is selected or
            // not selectable, matching SelectAll's own test.
            b.AddContent(63, group.All(i => Selected.Contains(i.Key) || !Selectable(i)) ? "Seçimi kaldır" : "Tümünü seç");
            b.CloseElement();
            b.CloseElement();

            foreach (var t in group)
            {
                var selectable = Selectable(t);
                var on = Selected.Contains(t.Key);

                b.OpenElement(64, "div");
                // Null parts concatenate as empty text, so the class is just "fs-opt-row" plus
                // optional "on" and "off" with spare spaces.
                b.AddAttribute(65, "class", "fs-opt-row " + (on ? "on" : null) + " " + (selectable ? null : "off"));
                // The whole row is the click target; Toggle itself ignores clicks while no company
                // is set or an add is running.
                b.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(t)));

                b.OpenElement(67, "span");
                b.AddAttribute(68, "class", "fs-tick " + (on ? "on" : null));
                if (on)
                    b.AddMarkupContent(69, "<svg width=\"11\" height=\"11\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#fff\" stroke-width=\"3.2\"><path d=\"M20 6L9 17l-5-5\"></path></svg>");
                b.CloseElement();
                b.AddMarkupContent(70, "\n                            ");

                b.OpenElement(71, "span");
                b.AddAttribute(72, "class", "fs-opt-text");
                b.OpenElement(73, "span");
                b.AddAttribute(74, "class", "fs-opt-name");
                b.AddContent(75, t.Name);
                if (t.PremiumOnly)
                {
                    b.OpenElement(76, "span");
                    // Premium rows stay selectable without a license; they are only tagged as
                    // locked, and AddAsync rejects the selection.
                    b.AddAttribute(77, "class", "fs-opt-tag " + (PremiumAllowed ? null : "locked"));
                    b.AddContent(78, "Premium");
                    b.CloseElement();
                }
                // A tag appears only after an add run, showing the per-template reason written by
                // AddAsync.
                if (Results.TryGetValue(t.Key, out var result))
                {
                    b.OpenElement(79, "span");
                    b.AddAttribute(80, "class", "fs-opt-tag " + (result.Ok ? "ok" : "bad"));
                    b.AddContent(81, result.Reason);
                    b.CloseElement();
                }
                b.CloseElement();
                b.AddMarkupContent(82, "\n                                ");
                b.OpenElement(83, "span");
                b.AddAttribute(84, "class", "fs-opt-key");
                b.AddContent(85, t.Description);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();

        if (Notice != null)
        {
            b.OpenElement(86, "div");
            b.AddAttribute(87, "class", "fs-note warn");
            b.OpenElement(88, "span");
            b.AddContent(89, Notice);
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(91, "span");
        b.AddAttribute(92, "class", "fs-hint");
        b.AddAttribute(93, "style", "margin-right:auto; padding-left:8px;");
        if (!PremiumAllowed)
            b.AddMarkupContent(94, "Premium işaretli kontroller Premium lisans ister.");
        b.CloseElement();
        b.AddMarkupContent(95, "\n        ");

        b.OpenComponent<MudButton>(96);
        b.AddComponentParameter(97, "Variant", Variant.Text);
        b.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddComponentParameter(99, "Disabled", Busy);
        // Both labels lead to Close, which returns Added even when it is zero.
        b.AddAttribute(100, "ChildContent", (RenderFragment)(c => c.AddContent(101, Added > 0 ? "Kapat" : "Vazgeç")));
        b.CloseComponent();
        b.AddMarkupContent(102, "\n        ");

        b.OpenComponent<MudButton>(103);
        b.AddComponentParameter(104, "Variant", Variant.Filled);
        b.AddComponentParameter(105, "Color", Color.Primary);
        b.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
        // Enabled only with a company, at least one selected template and no add in progress.
        b.AddComponentParameter(107, "Disabled", Busy || Company == null || Selected.Count == 0);
        b.AddAttribute(108, "ChildContent", (RenderFragment)(c => c.AddContent(109,
            Busy ? "Ekleniyor…" : Selected.Count == 0 ? "Ekle" : $"{Selected.Count} kontrol ekle")));
        b.CloseComponent();
    }

    /// <summary>
    /// Selection, results and notice belong to the previous company, so they are discarded.
    /// </summary>
    void OnCompanyChanged(ChangeEventArgs e)
    {
        var value = e.Value as string;
        Company = string.IsNullOrEmpty(value) ? null : value;
        Selected.Clear();
        Results.Clear();
        Notice = null;
    }

    /// <summary>
    /// Only the view changes; Selected keeps keys from other tables, so hidden templates are still
    /// added.
    /// </summary>
    void OnTableChanged(ChangeEventArgs e)
    {
        var value = e.Value as string;
        Table = string.IsNullOrEmpty(value) ? "all" : value;
    }

    /// <summary>
    /// InitialCompany wins, otherwise a lone company is taken, otherwise the user must pick one;
    /// InitialCompany is not checked against Companies.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var license = await Licenses.GetAsync();
        Plan = license.Status?.Plan;
        // A missing Status yields no plan and no premium permission.
        PremiumAllowed = license.Status?.AllowsPremiumTemplates == true;

        Company = InitialCompany
            ?? (Companies.Count == 1 ? Companies[0].Code : null);
    }

    /// <summary>
    /// Rebuilt on every access, in catalog order.
    /// </summary>
    List<ControlTemplate> Visible =>
        ControlTemplateCatalog.All.Where(t => Table == "all" || t.Table == Table).ToList();

    static bool Selectable(ControlTemplate t) => true;

    // "Ara İskonto Eki" mevcutsa "Ara İskonto Eki (2)".
    async Task<string> UniqueNameAsync(string name)
    {
        // A fresh context per call, disposed on return, so each lookup sees rules saved earlier in
        // the same run.
        await using var db = await DbFactory.CreateDbContextAsync();
        // The prefix filter fetches the exact name and every numbered variant of it for the
        // current company; with "A" and "A (2)" taken, the loop returns "A (3)".
        var taken = (await db.ControlRules.Where(r => r.CompanyCode == Company && r.Name.StartsWith(name))
                .Select(r => r.Name).ToListAsync())
            .ToHashSet(StringComparer.Ordinal);
        if (!taken.Contains(name)) return name;
        for (var i = 2; ; i++)
        {
            var candidate = $"{name} ({i})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    void Toggle(ControlTemplate t)
    {
        if (Company is null || Busy) return;
        // HashSet.Add returns false when the key is present, so the membership flips in one call.
        if (!Selected.Add(t.Key)) Selected.Remove(t.Key);
    }

    void SelectAll(string table)
    {
        // If all of the table's templates are selected they are all cleared, otherwise the missing
        // ones are added; two of three selected becomes all three.
        var templates = ControlTemplateCatalog.All.Where(t => t.Table == table && Selectable(t)).ToList();
        var allOn = templates.All(t => Selected.Contains(t.Key));
        foreach (var t in templates)
            if (allOn) Selected.Remove(t.Key); else Selected.Add(t.Key);
    }

    async Task AddAsync()
    {
        if (Company is null || Selected.Count == 0) return;

        // Templates run in catalog order, not in the order they were clicked.
        var picked = ControlTemplateCatalog.All.Where(t => Selected.Contains(t.Key)).ToList();

        // Lisansı olmayan bir kullanıcı Premium bir kontrolü sessizce alıp
        // pasif olarak oluşturmasın; ne olduğunu söyleyip ekleme yapma.
        if (!PremiumAllowed && picked.Any(t => t.PremiumOnly))
        {
            // n only feeds the message; the whole selection is rejected and nothing is saved.
            var n = picked.Count(t => t.PremiumOnly);
            Notice = $"Seçimde {n} Premium kontrol var. Bunları eklemek için Premium lisans satın almanız "
                   + "gerekir; seçimden çıkarın ya da lisansı yükseltin. Hiçbir kontrol eklenmedi.";
            return;
        }

        // Busy disables the selects, rows and buttons on the renders triggered inside the loop.
        Busy = true;
        Notice = null;
        Results.Clear();

        try
        {
            foreach (var t in picked)
            {
                // Asked again before every template, since each save can change the answer; a
                // denied template is recorded and the loop moves on.
                var (allowed, reason) = await Licenses.CanAddControlAsync(Company);
                if (!allowed)
                {
                    Results[t.Key] = (false, reason ?? "lisans sınırı");
                    continue;
                }
                try
                {
                    var control = t.Build(Company);
                    // The unique name is chosen after Build, so the row tag can show it when it
                    // differs from the template name.
                    control.Name = await UniqueNameAsync(control.Name);
                    var result = await ControlRules.SaveAsync(control);
                    Results[t.Key] = result.Success
                        ? (true, control.Name == t.Name ? "eklendi" : "eklendi: " + control.Name)
                        : (false, result.Error ?? "doğrulanamadı");
                    if (result.Success) Added++;
                }
                catch (Exception ex)
                {
                    // A failure of one template is shown in its row without stopping the rest.
                    Results[t.Key] = (false, ex.Message);
                }
                // Renders after each template so rows show progress while the run continues.
                StateHasChanged();
            }

            // The selection is cleared even when some templates failed; their reasons stay visible
            // through Results.
            Selected.Clear();
            var failed = Results.Count(r => !r.Value.Ok);
            Notice = failed == 0 ? null : $"{failed} kontrol eklenemedi; sebebi satırda yazıyor.";
            // With no failures the dialog closes by itself; otherwise it stays open with the
            // notice and the failed rows.
            if (failed == 0) Dialog.Close(DialogResult.Ok(Added));
        }
        finally
        {
            // Runs also when CanAddControlAsync throws, since that call sits outside the inner
            // try, so the controls are re-enabled.
            Busy = false;
        }
    }

    void Close() => Dialog.Close(DialogResult.Ok(Added));
}
