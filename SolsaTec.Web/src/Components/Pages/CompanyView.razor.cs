/*
 * Builds a company status page directly in the render tree. It shows a title and a toolbar with a
 * company switcher, then warning notes for any load failures. After those come four metric cards,
 * one row per table with a pause toggle, and a list of recent events. Every parameter set runs
 * LoadAsync, which reads the company catalog (falling back to empty on error) and then the
 * dashboard data for Code; the Loads counter lets only the newest load write Data and clear
 * Loading. A toggle goes through SetPausedAsync, which saves the change under the current user's
 * name, shows a snackbar and reloads. After the first render the client clock is prepared, and if
 * that reports true the page renders again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Web.Services;

using MudBlazor;

namespace SolsaTec.Web.Components.Pages;

/// <summary>
/// Bir şirketin durumu. Burada önemli nokta:
/// hangi tablo izleniyor ve hangisi duruyor tek bakışta görülmeli, çünkü bir tablonun
/// sessizce durması gerçek bir açık.
/// </summary>
[Authorize]
[Route("/companies/{Code}")]
public class CompanyView : ComponentBase
{
    /// <summary>
    /// Used only to hand to Clock.EnsureAsync after the first render.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Route segment; it drives the page title, the heading, every generated link, the data read
    /// and the pause calls.
    /// </summary>
    [Parameter]
    public string Code { get; set; } = "";

    [Inject]
    private ClientClock Clock { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;
    [Inject]
    private NavigationManager Nav { get; set; } = default!;
    [Inject]
    private TablePauseService Pauses { get; set; } = default!;
    [Inject]
    private MikroCompanyService Catalog { get; set; } = default!;
    [Inject]
    private DashboardService Overview { get; set; } = default!;

    /// <summary>
    /// Null until a dashboard read succeeds; while it is null and nothing is loading, no metrics,
    /// tables or events are drawn.
    /// </summary>
    private DashboardData? Data;
    /// <summary>
    /// Empty when the catalog call fails; the switcher in the toolbar appears only when this holds
    /// more than one company.
    /// </summary>
    private IReadOnlyList<MikroCompany> Companies = Array.Empty<MikroCompany>();
    /// <summary>
    /// Code-to-label map rebuilt on each load with ordinal comparison; Label falls back to the code
    /// itself when a key is missing.
    /// </summary>
    private IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>();
    /// <summary>
    /// Starts true so the first render shows the progress bar instead of an empty page.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// Shared by every table row: while one toggle is in flight, all pause buttons render disabled.
    /// </summary>
    private bool Busy;
    /// <summary>Counts started loads, so only the latest one writes its result.</summary>
    private int Loads;

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the diffing can match frames between
    /// renders; a new element needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Code);
            title.AddMarkupContent(3, " — SolsaTec");
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "fs-page");

        RenderToolbar(builder);

        // Failures come from Data, so during a reload the previous load's notes stay visible above
        // the progress bar.
        foreach (var failure in Data?.Failures ?? Array.Empty<string>())
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "fs-note warn");
            builder.OpenElement(25, "span");
            builder.AddContent(26, failure);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Loading takes precedence over Data: during a reload the old panels are hidden even
        // though Data still holds them.
        if (Loading)
        {
            builder.OpenComponent<MudProgressLinear>(27);
            builder.AddComponentParameter(28, "Indeterminate", true);
            builder.AddComponentParameter(29, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (Data is { } data)
        {
            RenderMetrics(builder, data);
            RenderTables(builder, data);
            RenderRecent(builder, data);
        }

        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fs-toolbar");
        builder.AddMarkupContent(9, "<span class=\"fs-crumb\"><a href=\"/\">Genel bakış</a> <span class=\"sep\">/</span></span>");

        builder.OpenElement(10, "h1");
        // Shows the catalog label, or the raw code when the catalog is empty or does not list it.
        builder.AddContent(11, Label(Code));
        builder.CloseElement();

        // With zero or one company there is nothing to switch to, so the selector is omitted.
        if (Companies.Count > 1)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "fs-toolbar-right");
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "class", "fs-select");
            builder.AddAttribute(16, "style", "min-width:210px");
            builder.AddAttribute(17, "value", Code);
            // A non-string value becomes "", which Go ignores.
            builder.AddAttribute(18, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => Go(e.Value as string ?? "")));

            foreach (var company in Companies)
            {
                builder.OpenElement(19, "option");
                builder.AddAttribute(20, "value", company.Code);
                // Besides the select's value, the matching option is also marked selected.
                builder.AddAttribute(21, "selected", company.Code == Code);
                builder.AddContent(22, company.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static void RenderMetrics(RenderTreeBuilder builder, DashboardData data)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fs-metrics");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "fs-metric");
        builder.AddMarkupContent(34, "<span class=\"fs-metric-label\">Çalışıyor</span>");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "fs-metric-value fs-num");
        builder.AddContent(37, data.Running);
        builder.CloseElement();
        builder.AddMarkupContent(39, "<div class=\"fs-metric-sub\">kontrol kayıtları denetliyor</div>");
        builder.CloseElement();

        // Any silent count above zero adds the warn class and the warning icon; with zero the
        // class string is just "fs-metric ", since concatenating null adds nothing.
        var silent = data.Silent > 0;
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "fs-metric " + (silent ? "warn" : null));
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "fs-metric-head");
        if (silent)
        {
            builder.AddMarkupContent(45, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 9v4\"></path><path d=\"M12 17h.01\"></path><path d=\"M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"></path></svg>");
        }
        builder.AddMarkupContent(46, "<span class=\"fs-metric-label\">Sessiz kalan</span>");
        builder.CloseElement();
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "fs-metric-value fs-num");
        builder.AddContent(50, data.Silent);
        builder.CloseElement();
        builder.AddMarkupContent(52, "<div class=\"fs-metric-sub\">aktif ama denetlemiyor</div>");
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "fs-metric");
        builder.AddMarkupContent(56, "<span class=\"fs-metric-label\">Bugün engellenen</span>");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "fs-metric-value fs-num");
        builder.AddContent(59, data.BlockedToday);
        builder.CloseElement();
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "fs-metric-sub fs-num");
        builder.AddContent(63, "toplam ");
        builder.AddContent(64, data.BlockedTotal);
        builder.AddContent(65, " engelleme");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "fs-metric");
        builder.AddMarkupContent(69, "<span class=\"fs-metric-label\">Durdurulan tablo</span>");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "fs-metric-value fs-num");
        // Counts tables whose PausedCompanies list has any entry; e.g. three tables of which one
        // has a paused entry shows 1.
        builder.AddContent(72, data.Tables.Count(t => t.PausedCompanies.Count > 0));
        builder.CloseElement();
        builder.AddMarkupContent(74, "<div class=\"fs-metric-sub\">kayıt izleyici atlıyor</div>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTables(RenderTreeBuilder builder, DashboardData data)
    {
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "fs-panel");
        builder.AddMarkupContent(77, "<div class=\"fs-panel-head\"><h2>Tablolar</h2> <span>Bu şirkette hangi tablo izleniyor</span></div>");

        if (data.Tables.Count == 0)
        {
            builder.AddMarkupContent(78, "<div class=\"fs-empty\"><p>Bu şirkette henüz kontrol yok.</p></div>");
        }
        else
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "fs-scroll");
            builder.AddMarkupContent(81, "<div class=\"fs-tablerow head sticky\"><span class=\"fs-th\">Tablo</span> <span class=\"fs-th right\">Kural</span> <span class=\"fs-th right\">Engellenen</span> <span class=\"fs-th\">Durum</span> <span></span></div>");

            foreach (var table in data.Tables)
            {
                // A row counts as paused when its PausedCompanies list is non-empty; this one flag
                // drives the row class, the pill, its tooltip, the button text and the toggle
                // direction.
                var paused = table.PausedCompanies.Count > 0;

                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "fs-tablerow " + (paused ? "paused" : null));

                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "fs-tablerow-ad");
                builder.OpenElement(86, "a");
                // Links to the controls list filtered by both this table and the current company.
                builder.AddAttribute(87, "href", ControlsUrl(table.TableName));
                builder.AddAttribute(88, "class", "fs-cell-main");
                builder.AddContent(89, table.DisplayName);
                builder.CloseElement();
                builder.OpenElement(91, "span");
                builder.AddAttribute(92, "class", "fs-mono fs-tablerow-tek");
                builder.AddContent(93, table.TableName);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "fs-num right");
                builder.AddContent(97, table.Controls);
                builder.CloseElement();

                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "fs-num right");
                builder.AddContent(101, table.Blocked);
                builder.CloseElement();

                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "fs-pill " + (paused ? "off" : "on"));
                builder.AddAttribute(105, "title", PauseHint(paused));
                builder.AddMarkupContent(106, "<span class=\"dot\"></span>");
                builder.AddContent(107, paused ? "Bekliyor" : "Çalışıyor");
                builder.CloseElement();

                // Only users in the Manager role see the toggle; for others the row has no button.
                builder.OpenComponent<AuthorizeView>(109);
                builder.AddComponentParameter(110, "Roles", "Manager");
                builder.AddAttribute(111, "ChildContent", (RenderFragment<AuthenticationState>)(_ => button =>
                {
                    button.OpenElement(112, "button");
                    button.AddAttribute(113, "type", "button");
                    button.AddAttribute(114, "class", "fs-btn small");
                    button.AddAttribute(115, "disabled", Busy);
                    button.AddAttribute(116, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPausedAsync(table, !paused)));
                    button.AddContent(117, paused ? "Çalıştır" : "Durdur");
                    button.CloseElement();
                }));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderRecent(RenderTreeBuilder builder, DashboardData data)
    {
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "fs-panel");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "fs-panel-head");
        builder.AddMarkupContent(122, "<h2>Son olaylar</h2> ");
        builder.OpenElement(123, "a");
        builder.AddAttribute(124, "href", ViolationsUrl());
        builder.AddMarkupContent(125, "tümü");
        builder.CloseElement();
        builder.CloseElement();

        if (data.Recent.Count == 0)
        {
            builder.AddMarkupContent(126, "<div class=\"fs-empty\"><p>Bu şirkette henüz engellenen işlem yok.</p></div>");
        }
        else
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "fs-scroll");

            foreach (var entry in data.Recent)
            {
                var row = entry.Row;
                // A row with a non-null Error is drawn with the error class, and the error text
                // replaces Message.
                var failed = row.Error != null;

                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "fs-event " + (failed ? "error" : null));

                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "fs-event-time");
                // The tooltip carries the full local date and time, while the visible text is only
                // hours and minutes.
                builder.AddAttribute(133, "title", Clock.ToLocal(row.OccurredAt).ToString("dd.MM.yyyy HH:mm:ss"));
                builder.AddContent(134, Clock.ToLocal(row.OccurredAt).ToString("HH:mm"));
                builder.CloseElement();

                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "fs-event-body");

                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "fs-event-main");
                if (failed)
                {
                    builder.AddMarkupContent(140, "<span class=\"fs-event-flag\">Kural çalışamadı, işlem geçti</span> ");
                    builder.OpenElement(141, "span");
                    builder.AddContent(142, row.Error);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(143, row.Message);
                }
                builder.CloseElement();

                builder.OpenElement(145, "div");
                builder.AddAttribute(146, "class", "fs-event-meta");
                builder.OpenElement(147, "span");
                builder.AddAttribute(148, "class", "fs-op " + OperationClass(row.Operation));
                builder.AddContent(149, OperationName(row.Operation));
                builder.CloseElement();

                // Without a control id the rule cannot be linked, so a plain span with a
                // deleted-control tooltip is drawn; a missing RuleName falls back to a fixed label
                // in either branch.
                if (entry.ControlId is Guid controlId)
                {
                    builder.OpenElement(150, "a");
                    builder.AddAttribute(151, "href", $"/controls/{controlId}");
                    builder.AddAttribute(152, "class", "fs-event-link");
                    builder.AddContent(153, row.RuleName ?? "kontrol");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(154, "span");
                    builder.AddAttribute(155, "title", "Bu kontrol silinmiş");
                    builder.AddContent(156, row.RuleName ?? "kural silinmiş");
                    builder.CloseElement();
                }

                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "fs-mono");
                builder.AddContent(159, row.TableName);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter set, including a switch to another company when the same component
    /// instance receives a new Code.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only on the first render; if EnsureAsync returns true, a second render is requested so
        // event times are drawn again through the clock.
        if (firstRender && await Clock.EnsureAsync(JS))
            StateHasChanged();
    }

    private void Go(string code)
    {
        // Blank codes and the current code are ignored; the new code is URL-escaped into the
        // route.
        if (!string.IsNullOrWhiteSpace(code) && code != Code)
            Nav.NavigateTo("/companies/" + Uri.EscapeDataString(code));
    }

    /// <summary>
    /// Both values are escaped, so a table named "A&amp;B" becomes A%26B and cannot split the query
    /// string.
    /// </summary>
    private string ControlsUrl(string table)
        => "/controls?table=" + Uri.EscapeDataString(table) + "&company=" + Uri.EscapeDataString(Code);

    private string ViolationsUrl()
        => "/violations?company=" + Uri.EscapeDataString(Code);

    private string Label(string code) => Labels.GetValueOrDefault(code, code);

    /// <summary>
    /// Tooltip text for the status pill, chosen by the row's paused flag.
    /// </summary>
    private static string PauseHint(bool paused)
        => paused
            ? "Kayıt izleyici bu tablonun kontrollerini atlıyor. Tetikleyiciye dokunulmadı."
            : "Kayıt izleyici bu tablonun kontrollerini uyguluyor.";

    private async Task LoadAsync()
    {
        // Example: load 1 starts, then a company switch starts load 2 and Loads becomes 2; when
        // load 1 finishes, 1 != 2, so it neither writes Data nor clears Loading, and the bar stays
        // until load 2 ends.
        var load = ++Loads;
        Loading = true;
        try
        {
            // The bare catch swallows any catalog failure, so the page still loads, with no
            // switcher and raw codes as labels.
            try { Companies = await Catalog.ListAsync(); }
            catch { Companies = Array.Empty<MikroCompany>(); }

            // Duplicate codes in the catalog make ToDictionary throw, which skips the dashboard
            // read; the finally block still clears Loading.
            Labels = Companies.ToDictionary(v => v.Code, v => v.Label, StringComparer.Ordinal);
            // If this throws, Loading is still cleared by finally but Data keeps the previous
            // company's values. A load overtaken by a newer one drops its result.
            var data = await Overview.ReadAsync(Code);
            if (load == Loads) Data = data;
        }
        finally
        {
            // Only the newest load clears the flag, so an overtaken load cannot hide the progress
            // bar of the one still running.
            if (load == Loads) Loading = false;
        }
    }

    /// <summary>
    /// Saves the pause state of one table for the current company, reports the result in a snackbar
    /// and reloads the page data.
    /// </summary>
    private async Task SetPausedAsync(TableSummary table, bool pause)
    {
        // Set before the first await, so the rerender triggered by the event disables every toggle
        // while the call runs.
        Busy = true;
        try
        {
            var auth = await AuthState.GetAuthenticationStateAsync();
            // Null when the user has no identity; it is passed on unchanged to the pause service.
            var who = auth.User.Identity?.Name;
            await Pauses.SetPausedAsync(Code, table.TableName, pause, who);

            Snackbar.Add(pause
                ? $"{table.DisplayName} durduruldu."
                : $"{table.DisplayName} çalışıyor.",
                Severity.Success,
                cfg => cfg.VisibleStateDuration = 1000);
            // Reloads after saving so the pill and counts reflect the new state; an exception from
            // this reload is also caught below and shown as an error, even though the pause was
            // already saved.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Any failure, from the auth lookup, the pause call or the reload, is shown as its
            // message for four seconds instead of propagating.
            Snackbar.Add(ex.Message, Severity.Error, cfg => cfg.VisibleStateDuration = 4000);
        }
        finally
        {
            // Always cleared, so a failed call does not leave the buttons disabled.
            Busy = false;
        }
    }

    /// <summary>
    /// Operation codes 1, 2 and 3 get the insert, update and delete labels; any other byte gets a
    /// generic word.
    /// </summary>
    private static string OperationName(byte op) => op switch
    {
        1 => "ekleme",
        2 => "güncelleme",
        3 => "silme",
        _ => "işlem"
    };

    /// <summary>
    /// CSS modifier for the operation badge; unknown codes get an empty string, leaving only the
    /// base class.
    /// </summary>
    private static string OperationClass(byte op) => op switch
    {
        1 => "ins",
        2 => "upd",
        3 => "del",
        _ => ""
    };
}
