/*
 * Shows a page of control rules for one company or all companies, with state, text and table
 * filters, batch run and stop, validation and a template picker. LoadAsync builds the Row list by
 * joining rules from a fresh DbContext with company names from the catalog, recent violation
 * counts, paused tables and the trigger checker's latest snapshot; rendering reads only these
 * in-memory fields. Filtered is rebuilt from Rows on every access, so the grid, footer, select-all
 * and batch actions all see the same subset. SetSelectedAsync, ValidateAsync, the template dialog
 * and a company change each end by calling LoadAsync again, and Busy disables the action buttons
 * while a batch or validation runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Services;
using MudBlazor;

namespace SolsaTec.Web.Components.Pages;

/// <summary>
/// Any signed-in user can open the page; the run, stop, template and new-control buttons are
/// further wrapped in AuthorizeView blocks for the Manager role.
/// </summary>
[Authorize]
[Route("/controls")]
public class Controls : ComponentBase
{
    /// <summary>
    /// Bound from the "table" query string and matched against Row.Tablo with an exact,
    /// case-sensitive ordinal comparison; blank or whitespace means no table filter.
    /// </summary>
    [SupplyParameterFromQuery(Name = "table")]
    public string? TableFilter { get; set; }

    /// <summary>
    /// Read only once, in OnInitializedAsync, to preselect a company; later company changes go
    /// through SelectedCompany and do not rewrite the URL.
    /// </summary>
    [SupplyParameterFromQuery(Name = "company")]
    public string? CompanyQuery { get; set; }

    /// <summary>
    /// Every rule returned by the last LoadAsync for SelectedCompany; the state, table and search
    /// filters never shrink it, they only narrow Filtered.
    /// </summary>
    private List<Row> Rows = [];
    /// <summary>
    /// Keyed by (company code, table name); tuple equality compares the strings ordinally, so case
    /// must match the rule's codes exactly.
    /// </summary>
    private HashSet<(string CompanyCode, string TableName)> PausedTables = [];

    /// <summary>
    /// The three filters are ANDed and a new list is built on each access, so every use in one
    /// render re-runs them. Unknown StateFilter values such as "hepsi" let every row through.
    /// Example: StateFilter "aktif" and Search "stok" keep a row only if it is active, not Sessiz,
    /// and its name contains "stok" under current-culture ignore-case or its table contains it
    /// under ordinal ignore-case.
    /// </summary>
    private List<Row> Filtered => [.. Rows
        .Where(s => StateFilter switch
        {
            "aktif" => s.IsActive && !Sessiz(s),
            "pasif" => !s.IsActive,
            "sessiz" => Sessiz(s),
            _ => true,
        })
        .Where(s => string.IsNullOrWhiteSpace(TableFilter)
            || string.Equals(s.Tablo, TableFilter, StringComparison.Ordinal))
        .Where(s => string.IsNullOrWhiteSpace(Search)
            || s.Ad.Contains(Search, StringComparison.CurrentCultureIgnoreCase)
            || s.Tablo.Contains(Search, StringComparison.OrdinalIgnoreCase))];

    [Inject] private TablePauseService Pauses { get; set; } = null!;
    /// <summary>
    /// Its Last snapshot feeds TriggerIssueOf; LoadAsync refreshes it through EnsureRecentAsync and
    /// ValidateAsync through RunAsync.
    /// </summary>
    [Inject] private Services.TriggerChecker TriggerWatch { get; set; } = null!;

    /// <summary>
    /// Empty when the catalog call fails; it feeds the company dropdown, the code-to-name lookup in
    /// LoadAsync and the template dialog.
    /// </summary>
    private IReadOnlyList<Services.MikroCompany> Companies = [];
    /// <summary>
    /// Null means all companies; it scopes the rule query, the violation counts and the health
    /// check.
    /// </summary>
    private string? SelectedCompany;
    /// <summary>
    /// Holds one of the keys listed in Suzgecler; StateSelected maps an empty key back to "hepsi".
    /// </summary>
    private string StateFilter = "hepsi";
    private string Search = "";
    /// <summary>
    /// Starts true so the render before OnInitializedAsync finishes shows the progress bar rather
    /// than the empty-state message.
    /// </summary>
    private bool Loading = true;
    // Batch set persists across the company/state filters
    private readonly HashSet<Guid> Selected = [];
    /// <summary>
    /// True while a batch change or validation is in flight; it disables the run, stop, validate
    /// and template buttons to stop overlapping runs.
    /// </summary>
    private bool Busy;

    [Inject] private IDialogService Dialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private Services.MikroCompanyService Catalog { get; set; } = null!;
    [Inject] private Services.ViolationService ViolationLog { get; set; } = null!;
    [Inject] private ControlRuleService ControlRules { get; set; } = null!;
    /// <summary>
    /// A new context is created per LoadAsync and disposed when it ends, so no tracked entities
    /// outlive one load.
    /// </summary>
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; loop bodies
    /// reuse the same numbers on each iteration, which is how Blazor expects repeated content to be
    /// numbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Kayıt Kontrolleri — SolsaTec")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fs-page");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "fs-toolbar");
        builder.AddMarkupContent(7, "<h1>Kayıt kontrolleri</h1>");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "fs-segment");
        // One button per state filter; the counts come from Suzgecler and are recomputed on each
        // render.
        foreach (var (key, ad, sayi, uyari) in Suzgecler)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            // A null in the interpolation renders as empty text, so an unselected, non-warning
            // button gets a class made only of a space.
            builder.AddAttribute(12, "class", $"{(StateFilter == key ? "on" : null)} {(uyari ? "warn" : null)}");
            // The foreach variable is fresh on each iteration, so each lambda captures its own
            // key.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StateSelected(key)));
            builder.AddContent(14, ad);
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "say");
            builder.AddContent(17, sayi);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "fs-toolbar-right");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "fs-searchbox");
        builder.AddMarkupContent(22, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"var(--quanolor-icon)\" stroke-width=\"2.2\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"M20 20l-3.5-3.5\"></path></svg> ");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "placeholder", "Kontrol veya tablo ara");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(Search));
        // The binder writes Search on every keystroke, and the re-render after the event
        // recomputes Filtered, so the grid narrows as the user types.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => Search = value!, Search));
        // Marks "value" as the attribute the oninput event updates, so the renderer keeps the DOM
        // input and Search in step while typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<AuthorizeView>(27);
        builder.AddComponentParameter(28, "Roles", "Manager");
        builder.AddComponentParameter(29, "ChildContent", (RenderFragment<AuthenticationState>)(_ => b =>
        {
            b.OpenElement(30, "button");
            b.AddAttribute(31, "type", "button");
            b.AddAttribute(32, "class", "fs-btn");
            // Both buttons stay disabled until at least one row is selected and while Busy is set.
            b.AddAttribute(33, "disabled", Selected.Count == 0 || Busy);
            b.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSelectedAsync(true)));
            b.AddContent(35, "Çalıştır");
            b.CloseElement();
            b.OpenElement(36, "button");
            b.AddAttribute(37, "type", "button");
            b.AddAttribute(38, "class", "fs-btn");
            b.AddAttribute(39, "disabled", Selected.Count == 0 || Busy);
            b.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSelectedAsync(false)));
            b.AddContent(41, "Durdur");
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(42, "select");
        builder.AddAttribute(43, "class", "fs-select");
        builder.AddAttribute(44, "style", "min-width:190px");
        builder.AddAttribute(45, "value", SelectedCompany);
        // The "all companies" option has an empty value; mapping it to null makes LoadAsync drop
        // the company filter.
        builder.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => CompanySelected(string.IsNullOrEmpty(e.Value as string) ? null : e.Value as string)));
        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", "");
        builder.AddContent(49, "Tüm şirketler");
        builder.CloseElement();
        foreach (var company in Companies)
        {
            builder.OpenElement(50, "option");
            builder.AddAttribute(51, "value", company.Code);
            builder.AddContent(52, company.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "fs-btn");
        // Validation stays available to every signed-in user, unlike the Manager-only buttons.
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ValidateAsync));
        builder.AddAttribute(57, "disabled", Busy);
        builder.AddMarkupContent(58, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 12a9 9 0 1 1-3-6.7\"></path><path d=\"M21 4v5h-5\"></path></svg> ");
        builder.AddContent(59, Busy ? "Doğrulanıyor…" : "Doğrula");
        builder.CloseElement();

        builder.OpenComponent<AuthorizeView>(60);
        builder.AddComponentParameter(61, "Roles", "Manager");
        builder.AddComponentParameter(62, "ChildContent", (RenderFragment<AuthenticationState>)(_ => b =>
        {
            b.OpenElement(63, "button");
            b.AddAttribute(64, "type", "button");
            b.AddAttribute(65, "class", "fs-btn");
            b.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTemplatesAsync));
            b.AddAttribute(67, "disabled", Busy);
            b.AddContent(68, "Hazır kontroller");
            b.CloseElement();
            b.OpenElement(69, "button");
            b.AddAttribute(70, "type", "button");
            b.AddAttribute(71, "class", "fs-btn primary");
            // Opens the separate page for creating a control.
            b.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/controls/new")));
            b.AddMarkupContent(73, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.6\" stroke-linecap=\"round\"><path d=\"M12 5v14\"></path><path d=\"M5 12h14\"></path></svg> Yeni kontrol");
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Chips appear only while a company or table filter is set; the state and search filters
        // show no chip.
        if (!string.IsNullOrWhiteSpace(TableFilter) || SelectedCompany != null)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "fs-activefilters");
            if (SelectedCompany is { } company)
            {
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "fs-filterchip");
                builder.AddContent(78, "Şirket ");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "fs-mono");
                builder.AddContent(81, company);
                builder.CloseElement();
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "type", "button");
                // Clearing the company chip reloads all companies through CompanySelected but
                // leaves any "company" query in the URL.
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompanySelected(null)));
                builder.AddAttribute(85, "title", "Kaldır");
                builder.AddContent(86, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(TableFilter))
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "fs-filterchip");
                builder.AddContent(89, "Tablo ");
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "fs-mono");
                builder.AddContent(92, TableFilter);
                builder.CloseElement();
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "type", "button");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearTableFilter));
                builder.AddAttribute(96, "title", "Kaldır");
                builder.AddContent(97, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Loading wins over everything else; after loading, an empty Rows means no rules exist at
        // all, while rows filtered down to none get the "no match" message.
        if (Loading)
        {
            builder.OpenComponent<MudProgressLinear>(98);
            builder.AddComponentParameter(99, "Indeterminate", true);
            builder.AddComponentParameter(100, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (Filtered.Count == 0)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "fs-card fs-empty");
            if (Rows.Count == 0)
            {
                builder.AddMarkupContent(103, "<p>Henüz kontrol yok.</p><p class=\"dim\">Bir kontrol eklediğinizde ilgili tablonun kayıt izleyicisi kendiliğinden kurulur.</p>");
            }
            else
            {
                builder.AddMarkupContent(104, "<p>Bu filtreye uyan kontrol yok.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "fs-card fs-grid-card");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "fs-grid-head fs-ctl-grid");
            builder.OpenElement(109, "span");
            builder.OpenElement(110, "label");
            builder.AddAttribute(111, "class", "fs-check");
            builder.AddAttribute(112, "title", "Tümünü seç");
            builder.OpenElement(113, "input");
            builder.AddAttribute(114, "type", "checkbox");
            // Reflects only the visible rows, so selections hidden by a filter do not tick this
            // box.
            builder.AddAttribute(115, "checked", AllSelected);
            builder.AddAttribute(116, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(117, "<span>Durum</span><span>Kontrol</span><span>Tablo</span><span>Şirket</span><span>Doğrulama</span><span class=\"right\">Engellenen</span><span></span>");
            builder.CloseElement();

            foreach (var row in Filtered)
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class",
                    $"fs-grid-row fs-ctl-grid {(Sessiz(row) ? "silent" : null)} {(Selected.Contains(row.Id) ? "picked" : null)}");

                builder.OpenElement(120, "span");
                builder.OpenElement(121, "label");
                builder.AddAttribute(122, "class", "fs-check");
                builder.OpenElement(123, "input");
                builder.AddAttribute(124, "type", "checkbox");
                builder.AddAttribute(125, "checked", Selected.Contains(row.Id));
                // Each checkbox toggles only its own row id; the foreach variable is captured
                // fresh per row.
                builder.AddAttribute(126, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSelection(row.Id)));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "fs-pill " + PillSinifi(row));
                builder.AddMarkupContent(129, "<span class=\"dot\"></span>");
                builder.AddContent(130, PillAdi(row));
                builder.CloseElement();

                builder.OpenElement(131, "span");
                builder.AddAttribute(132, "class", "fs-ctl-name");
                builder.OpenElement(133, "a");
                builder.AddAttribute(134, "href", $"/controls/{row.Id}");
                builder.AddAttribute(135, "class", "ad fs-event-link");
                builder.AddContent(136, row.Ad);
                builder.CloseElement();
                // Only one warning line is shown: a broken rule's reasons take priority over a
                // trigger issue for its table.
                if (row.Bozuk)
                {
                    builder.OpenElement(137, "span");
                    builder.AddAttribute(138, "class", "alt warn fs-mono");
                    // Shorten caps the joined clause reasons at 90 characters and shows a fixed
                    // text when they are blank.
                    builder.AddContent(139, Shorten(row.BozukSebep));
                    builder.CloseElement();
                }
                else if (TriggerIssueOf(row) is { } issue)
                {
                    builder.OpenElement(140, "span");
                    builder.AddAttribute(141, "class", "alt warn");
                    builder.AddContent(142, issue.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(143, "span");
                builder.AddAttribute(144, "class", "fs-mono fs-cell-dim");
                builder.AddContent(145, row.Tablo);
                builder.CloseElement();

                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "class", "fs-cell-company");
                builder.OpenElement(148, "span");
                builder.AddAttribute(149, "class", "fs-mono");
                builder.AddContent(150, row.SirketKodu);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(row.Sirket))
                {
                    builder.OpenElement(151, "span");
                    builder.AddAttribute(152, "class", "ad");
                    builder.AddContent(153, row.Sirket);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(154, "span");
                builder.AddAttribute(155, "class", "fs-verify " + VerifyClass(row));
                builder.AddAttribute(156, "title", VerifyHint(row));
                builder.AddContent(157, VerifyLabel(row));
                builder.CloseElement();

                builder.OpenElement(158, "span");
                builder.AddAttribute(159, "class", "right fs-num");
                // Zero blocked records show a dash instead of "0".
                builder.AddContent(160, row.EngellenenSayisi > 0 ? row.EngellenenSayisi.ToString() : "—");
                builder.CloseElement();

                builder.OpenElement(161, "span");
                builder.AddAttribute(162, "class", "fs-rowactions");
                builder.OpenComponent<AuthorizeView>(163);
                builder.AddComponentParameter(164, "Roles", "Manager");
                builder.AddComponentParameter(165, "ChildContent", (RenderFragment<AuthenticationState>)(_ => b =>
                {
                    // The fix button appears only for Sessiz rows and only for Managers; it opens
                    // the same detail page as the name link.
                    if (Sessiz(row))
                    {
                        b.OpenElement(166, "button");
                        b.AddAttribute(167, "type", "button");
                        b.AddAttribute(168, "class", "fs-btn small fix");
                        b.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/controls/{row.Id}")));
                        b.AddContent(170, "Düzelt");
                        b.CloseElement();
                    }
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "fs-grid-foot");
            builder.OpenElement(173, "span");
            builder.AddAttribute(174, "class", "fs-cell-dim");
            // Counts the rows after every filter, not the whole Rows list.
            builder.AddContent(175, Filtered.Count);
            builder.AddContent(176, " kontrol");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A blank company query is ignored, so the first load covers all companies.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(CompanyQuery)) SelectedCompany = CompanyQuery;
        await LoadAsync();
    }

    /// <summary>
    /// Loads the catalog, rules, violation counts, paused tables and the trigger snapshot, then
    /// replaces Rows in one assignment. Loading is reset in finally, so a failure cannot leave the
    /// spinner on; the exception itself still propagates to the caller, and SetSelectedAsync and
    /// ValidateAsync catch it for their snackbars.
    /// </summary>
    private async Task LoadAsync()
    {
        Loading = true;
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            // A catalog failure is swallowed and leaves Companies empty, so rows still load but
            // with blank company names.
            try { Companies = await Catalog.ListAsync(); } catch { Companies = []; }
            // Company codes must be unique: a duplicate code makes ToDictionary throw out of
            // LoadAsync.
            var names = Companies.ToDictionary(v => v.Code, v => v.Name, StringComparer.Ordinal);

            // Clauses are included because the row state, broken reasons, clause count and
            // violation sum all read them; the ordering by company, table and name fixes the grid
            // order.
            var rules = await db.ControlRules.Include(r => r.Clauses)
                .Where(r => SelectedCompany == null || r.CompanyCode == SelectedCompany)
                .OrderBy(r => r.CompanyCode).ThenBy(r => r.TableName).ThenBy(r => r.Name)
                .ToListAsync();
            // Looked up by clause id when rows are built; an id with no entry counts as zero.
            var violations = await ViolationLog.RecentCountsAsync(SelectedCompany);

            // Paused tables are fetched for every company, whatever SelectedCompany is, and
            // matched per row by TableIsPaused.
            var pauses = await Pauses.ListPausedAsync();
            PausedTables = pauses.Select(t => (t.CompanyCode, t.TableName)).ToHashSet();

            // Awaited before rows are built so that TriggerIssueOf, which reads the checker's Last
            // snapshot, has data from within the one-minute window passed here.
            await TriggerWatch.EnsureRecentAsync(TimeSpan.FromMinutes(1));

            // BozukSebep joins the reasons of broken clauses with " · ", giving an empty string
            // when none are broken; EngellenenSayisi sums per-clause counts. Example: clauses with
            // reasons "A" and "B" give "A · B", and clauses with 3 and 0 recent violations give 3.
            Rows = [.. rules.Select(r => new Row(
                r.Id, r.Name, r.TableName, r.CompanyCode,
                names.GetValueOrDefault(r.CompanyCode, ""),
                r.IsActive, r.IsBroken,
                string.Join(" · ", r.Clauses.Where(c => c.IsBroken).Select(c => c.BrokenReason)),
                StateSummary(r),
                r.Clauses.Count,
                r.Clauses.Sum(c => violations.GetValueOrDefault(c.Id))))];
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Rolls clause results into one state. Any Failed wins, then any untried clause, and Validated
    /// only when every clause passed. A rule with no clauses counts as untried. Example: Validated,
    /// Pending, Failed gives Failed, while Validated, Pending gives Pending.
    /// </summary>
    private static ValidationState StateSummary(Infrastructure.Entities.ControlRule r)
    {
        if (r.Clauses.Count == 0) return ValidationState.Pending;
        if (r.Clauses.Any(c => c.Validation == ValidationState.Failed)) return ValidationState.Failed;
        if (r.Clauses.Any(c => c.Validation == ValidationState.Pending)) return ValidationState.Pending;
        return ValidationState.Validated;
    }

    /// <summary>
    /// Null when the checker has no snapshot yet or reports no issue for the row's company and
    /// table.
    /// </summary>
    private Services.TriggerIssue? TriggerIssueOf(Row row) => TriggerWatch.Last?.Issue(row.SirketKodu, row.Tablo);

    /// <summary>
    /// Pending and any other value fall through to the default label.
    /// </summary>
    private static string ValidationLabel(ValidationState d) => d switch
    {
        ValidationState.Validated => "Doğrulandı",
        ValidationState.Failed => "Doğrulanamadı",
        _ => "Denenmedi",
    };

    // A paused table's controls are skipped regardless of the rule.
    private string VerifyLabel(Row row)
    {
        // A paused table overrides the rule's own state; for a validated rule a trigger issue then
        // decides the label, with Missing choosing between its two labels.
        if (TableIsPaused(row)) return "Tablo durduruldu";
        if (row.Dogrulama == ValidationState.Validated)
            return TriggerIssueOf(row) switch
            {
                null => "Doğrulandı",
                { Missing: false } => "İzleyici eski",
                _ => "İzleyici yok",
            };
        return ValidationLabel(row.Dogrulama);
    }

    /// <summary>
    /// Failed shows "bad" even on a paused table; "ok" needs a table that is not paused, a
    /// validated state and no trigger issue, and everything else shows "wait".
    /// </summary>
    private string VerifyClass(Row row) => row.Dogrulama == ValidationState.Failed ? "bad"
        : !TableIsPaused(row) && row.Dogrulama == ValidationState.Validated && TriggerIssueOf(row) is null ? "ok"
        : "wait";

    /// <summary>
    /// Rows built by LoadAsync always carry a non-null BozukSebep, so for them the final fallback
    /// is the empty joined reason string.
    /// </summary>
    private string VerifyHint(Row row) => TableIsPaused(row)
        ? $"{row.Tablo} tablosu genel bakıştan durduruldu; kayıt izleyici bu tablonun kontrollerini atlıyor."
        : TriggerIssueOf(row)?.Description ?? row.BozukSebep ?? "";

    /// <summary>
    /// Example: a 120-character reason becomes its first 90 characters plus an ellipsis, 91
    /// characters in all.
    /// </summary>
    private static string Shorten(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "sebep bilinmiyor";
        return text.Length <= 90 ? text : text[..90] + "…";
    }

    /// <summary>
    /// Clears the field and navigates to the URL without "table", keeping the company as an escaped
    /// query value so a reload keeps that selection.
    /// </summary>
    private void ClearTableFilter()
    {
        TableFilter = null;
        Nav.NavigateTo(SelectedCompany is { } f
            ? $"/controls?company={Uri.EscapeDataString(f)}" : "/controls");
    }

    /// <summary>
    /// Selected is not cleared here, so ids from the previous company stay picked but cannot act,
    /// since batch actions only touch Filtered rows.
    /// </summary>
    private async Task CompanySelected(string? companyCode)
    {
        SelectedCompany = companyCode;
        await LoadAsync();
    }

    /// <summary>
    /// Counts use all of Rows and ignore the table and search filters. Because Sessiz implies
    /// IsActive, the three narrower counts always add up to the first: 10 rules with 6 active, 2 of
    /// them Sessiz, give 4, 2 and 4.
    /// </summary>
    private IEnumerable<(string Key, string Ad, int Sayi, bool Uyari)> Suzgecler =>
    [
        ("hepsi", "Hepsi", Rows.Count, false),
        ("aktif", "Çalışıyor", Rows.Count(r => r.IsActive && !Sessiz(r)), false),
        ("sessiz", "Sessiz", Rows.Count(Sessiz), true),
        ("pasif", "Bekliyor", Rows.Count(r => !r.IsActive), false),
    ];

    // Active rule that won't fire = "Sessiz".
    private bool Sessiz(Row row) => row.IsActive
        && (row.Bozuk || row.Dogrulama != ValidationState.Validated
            || TriggerIssueOf(row) is not null);

    /// <summary>
    /// Case-sensitive match on both company code and table name.
    /// </summary>
    private bool TableIsPaused(Row row) => PausedTables.Contains((row.SirketKodu, row.Tablo));

    // "Sessiz" shouldn't say "Çalışıyor": pill couples state and control color
    // If paused not visible in Durum, verify would say "Tablo durduruldu" while stating "Çalışıyor" two columns away
    private string PillSinifi(Row row) => TableIsPaused(row) ? "off"
        : Sessiz(row) ? "silent"
        : row.IsActive ? "on" : "off";

    /// <summary>
    /// Uses the same order as PillSinifi, so a paused table's active rule shows the paused label
    /// rather than Sessiz.
    /// </summary>
    private string PillAdi(Row row) => TableIsPaused(row) ? "Tablo durdu"
        : Sessiz(row) ? "Sessiz"
        : row.IsActive ? "Çalışıyor" : "Bekliyor";

    /// <summary>
    /// False when nothing is visible, so an empty grid never shows the select-all box ticked.
    /// </summary>
    private bool AllSelected => Filtered.Count > 0 && Filtered.All(r => Selected.Contains(r.Id));

    /// <summary>
    /// Add returns false when the id is already present, which turns the call into a removal.
    /// </summary>
    private void ToggleSelection(Guid id)
    {
        if (!Selected.Add(id)) Selected.Remove(id);
    }

    /// <summary>
    /// Touches only the visible rows; selections hidden by the current filters stay as they are.
    /// </summary>
    private void ToggleAll()
    {
        if (AllSelected) Filtered.ForEach(r => Selected.Remove(r.Id));
        else Filtered.ForEach(r => Selected.Add(r.Id));
    }

    // Why doesn't false has Validation gate: false only shuts off
    private async Task SetSelectedAsync(bool calissin)
    {
        // Only visible, selected rows whose active flag differs from the request are targeted.
        // Example: running three selected rows where one is already active targets the other two.
        var hedef = Filtered.Where(r => Selected.Contains(r.Id) && r.IsActive != calissin).ToList();
        // Nothing to change returns without a message and leaves the selection in place.
        if (hedef.Count == 0) return;

        // This lists skipped controls; commit batch only with "will run" group.
        var atlanan = calissin ? hedef.Count(r => r.Dogrulama != ValidationState.Validated) : 0;
        // Running is limited to validated rows, while stopping takes every target.
        var yapilacak = calissin ? hedef.Where(r => r.Dogrulama == ValidationState.Validated).ToList() : hedef;

        Busy = true;
        try
        {
            // Calls go one at a time; if one throws, the earlier ones stay applied, the catch
            // shows the error, and the selection and rows are not refreshed.
            foreach (var r in yapilacak)
                await ControlRules.SetActiveAsync(r.Id, calissin);

            // Example: three targets to run with one not validated give two calls and the "2 …
            // çalışıyor" text plus the skipped note, shown as a warning for 4000 ms; a clean batch
            // is a success shown for 1000 ms.
            var mesaj =
                yapilacak.Count == 0 ? "Değişen kontrol yok."
                : yapilacak.Count == 1
                    ? calissin ? "1 kontrol çalışıyor." : "1 kontrol durduruldu."
                    : calissin ? $"{yapilacak.Count} kontrol çalışıyor." : $"{yapilacak.Count} kontrol durduruldu.";
            if (atlanan > 0) mesaj += $" {atlanan} tanesi doğrulanmadığı için atlandı.";
            Snackbar.Add(mesaj, atlanan > 0 ? Severity.Warning : Severity.Success,
                cfg => cfg.VisibleStateDuration = atlanan > 0 ? 4000 : 1000);

            // The selection is cleared only after a successful batch, and LoadAsync then shows the
            // new active flags.
            Selected.Clear();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error, cfg => cfg.VisibleStateDuration = 4000);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Bound to the segment buttons; any non-empty key is stored as given.
    /// </summary>
    private void StateSelected(string durum)
    {
        StateFilter = string.IsNullOrEmpty(durum) ? "hepsi" : durum;
    }

    /// <summary>
    /// The dialog gets the catalog list and the current company; a result whose Data is an int
    /// above zero is read as the number of controls added and triggers a reload.
    /// </summary>
    private async Task OpenTemplatesAsync()
    {
        var parameters = new DialogParameters<Components.Shared.TemplatePickerDialog>
        {
            { d => d.Companies, Companies },
            { d => d.InitialCompany, SelectedCompany },
        };
        var dialog = await Dialog.ShowAsync<Components.Shared.TemplatePickerDialog>("", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseOnEscapeKey = true });
        var sonuc = await dialog.Result;
        if (sonuc is { Canceled: false, Data: int eklenen } && eklenen > 0)
        {
            Snackbar.Add($"{eklenen} kontrol eklendi.", Severity.Success);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Runs the health check for the selected company, then a trigger check, then reloads so rows
    /// show both results before the summary appears. Example: Broken 0 and Checked 12 give a
    /// success message with the elapsed milliseconds, shown for 2000 ms; any broken count gives a
    /// warning shown for 4000 ms.
    /// </summary>
    private async Task ValidateAsync()
    {
        Busy = true;
        try
        {
            var report = await ControlRules.RunHealthCheckAsync(SelectedCompany);
            await TriggerWatch.RunAsync();
            await LoadAsync();

            var parcalar = new List<string>
            {
                report.Broken > 0
                    ? $"{report.Broken} kontrol doğrulanamadı"
                    : $"{report.Checked} kontrolün hepsi çalışıyor",
            };

            var sorunlu = report.Broken > 0;
            Snackbar.Add(string.Join(" · ", parcalar) + $" ({report.ElapsedMs} ms)",
                sorunlu ? Severity.Warning : Severity.Success,
                cfg => cfg.VisibleStateDuration = sorunlu ? 4000 : 2000);
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error, cfg => cfg.VisibleStateDuration = 4000);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// One grid line per rule, built only in LoadAsync; Dogrulama holds the StateSummary result and
    /// EngellenenSayisi the summed recent violation counts.
    /// </summary>
    private sealed record Row(
        Guid Id, string Ad, string Tablo, string SirketKodu, string Sirket,
        bool IsActive, bool Bozuk, string? BozukSebep,
        ValidationState Dogrulama, int KuralSayisi, int EngellenenSayisi)
    {
        /// <summary>
        /// Redeclared with a setter, so IsActive alone can be changed after construction while the
        /// other members stay init-only.
        /// </summary>
        public bool IsActive { get; set; } = IsActive;
    }
}
