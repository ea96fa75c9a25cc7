/*
 * Renders a page behind [Authorize] that lists violation rows, with period, status and text
 * filters and a company picker. Initialization, period changes and company changes call LoadAsync,
 * which reads the company catalog, the user list and up to 200 violation rows from the injected
 * services. The status tab and the search box only narrow the rows already held in Records,
 * through Filtered. Each load takes a number from the Loads counter, so an earlier, slower load
 * cannot overwrite the rows or clear Loading for a newer one. BuildRenderTree then shows a
 * progress bar, an empty-state message, or a grid sorted newest first, with user and company names
 * looked up in dictionaries built during the load.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Components.Pages;

[Authorize]
[Route("/violations")]
public class Violations : ComponentBase
{
    /// <summary>
    /// Period choices for the first segment: Deger is stored in Donem and drives DonemBaslangici,
    /// and Ad is both the button text and the source for DonemAdi.
    /// </summary>
    private static readonly (string Deger, string Ad)[] Donemler =
    [
        ("gun", "Bu gün"),
        ("hafta", "Bu hafta"),
        ("ay", "Bu ay"),
        ("yil", "Bu yıl"),
        ("hepsi", "Hepsi")
    ];

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ClientClock Clock { get; set; } = default!;
    [Inject] private MikroUserService Users { get; set; } = default!;
    [Inject] private MikroCompanyService Catalog { get; set; } = default!;
    [Inject] private ViolationService ViolationLog { get; set; } = default!;

    /// <summary>
    /// Null means no company restriction; it is passed unchanged to ViolationLog.ReadAsync and is
    /// set from the query string or the select.
    /// </summary>
    private string? SelectedCompany;
    /// <summary>
    /// Holds only the rows of the latest finished load; Filtered and Suzgecler both derive from it
    /// without further service calls.
    /// </summary>
    private List<ViolationEntry> Records = new();
    private IReadOnlyList<MikroCompany> Companies = [];
    /// <summary>
    /// Rebuilt on each load from Users; when it is empty, UserNameOf falls back to the raw number.
    /// </summary>
    private IReadOnlyDictionary<int, string> MikroUsers = new Dictionary<int, string>();
    private IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>();
    /// <summary>
    /// The default "hepsi" keeps every row, while "engel" and "hata" split rows by whether
    /// Row.Error is null.
    /// </summary>
    private string StatusTab = "hepsi";
    /// <summary>
    /// Starts at "ay" and is only ever changed to a Deger taken from Donemler.
    /// </summary>
    private string Donem = "ay";
    private string Search = "";
    /// <summary>
    /// Starts true, so the first render, which happens before OnInitializedAsync finishes, shows
    /// the progress bar instead of an empty-state message.
    /// </summary>
    private bool Loading = true;
    /// <summary>Counts started loads, so only the latest one writes its rows.</summary>
    private int Loads;

    /// <summary>
    /// Read from the "company" query string; OnInitializedAsync copies it into SelectedCompany once
    /// and ignores blank values.
    /// </summary>
    [SupplyParameterFromQuery(Name = "company")]
    public string? CompanyFilter { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, so every loop iteration reuses the same
    /// numbers and the renderer diffs repeated buttons and rows by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Engellenen İşlemler — SolsaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fs-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fs-toolbar");
        builder.AddMarkupContent(8, "<h1>Engellenen işlemler</h1>\r\n\r\n        ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fs-segment");
        foreach (var (deger, ad) in Donemler)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", Donem == deger ? "on" : null);
            // The foreach variable is fresh on each iteration, so each button's lambda captures
            // its own deger.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DonemSecildi(deger)));
            builder.AddContent(15, ad);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n\r\n        ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "fs-segment");
        // Counts come from Records before status and search filtering, so each tab shows its total
        // whatever the current search text is.
        foreach (var (deger, ad, say, uyar) in Suzgecler)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            // Concatenation yields class values such as "on warn", "on " or " warn"; the extra
            // spaces are harmless in a class list.
            builder.AddAttribute(21, "class", (StatusTab == deger ? "on" : null) + " " + (uyar ? "warn" : null));
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StatusTabSelected(deger)));
            builder.AddContent(23, ad);
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "say");
            builder.AddContent(26, say);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n        ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "fs-toolbar-right");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fs-searchbox");
        builder.AddMarkupContent(32, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"var(--quanolor-icon)\" stroke-width=\"2.2\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"M20 20l-3.5-3.5\"></path></svg>\r\n                ");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "placeholder", "Mesaj, kontrol veya kayıt ara");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(Search));
        // Binding on oninput writes Search on each keystroke and re-renders, which re-runs
        // Filtered over the loaded rows without calling the service.
        builder.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => Search = value, Search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n\r\n            ");

        builder.OpenElement(38, "select");
        builder.AddAttribute(39, "class", "fs-select");
        builder.AddAttribute(40, "style", "min-width:190px");
        builder.AddAttribute(41, "value", SelectedCompany);
        // The first option carries an empty value, and this handler turns an empty or missing
        // value into null, so the reload is not restricted by company.
        builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            var value = e.Value as string;
            return CompanySelected(string.IsNullOrEmpty(value) ? null : value);
        }));
        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value");
        builder.AddMarkupContent(45, "Tüm şirketler");
        builder.CloseElement();
        foreach (var company in Companies)
        {
            builder.OpenElement(46, "option");
            builder.AddAttribute(47, "value", company.Code);
            builder.AddContent(48, company.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Loading takes priority over every other branch, so stale Records stay hidden while a
        // reload for a new period or company runs.
        if (Loading)
        {
            builder.OpenComponent<MudBlazor.MudProgressLinear>(49);
            builder.AddComponentParameter(50, "Indeterminate", true);
            builder.AddComponentParameter(51, "Color", MudBlazor.Color.Primary);
            builder.CloseComponent();
        }
        else if (Filtered.Count == 0)
        {
            // Filtered is recomputed on each read, both here and for the grid loop below. An empty
            // Records means the service returned nothing for the period, while rows that exist but
            // fail the tab or search filter get the shorter filter message.
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "fs-empty");
            if (Records.Count == 0)
            {
                builder.OpenElement(54, "p");
                // DonemAdi is only reached when Donem is not "hepsi", and it supplies the period
                // label placed before the fixed suffix.
                builder.AddContent(55, Donem == "hepsi" ? "Henüz engellenen işlem yok." : DonemAdi + " engellenen işlem yok.");
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                ");
                builder.OpenElement(57, "p");
                builder.AddAttribute(58, "class", "dim");
                if (Donem == "hepsi")
                    builder.AddMarkupContent(59, "Bir kontrol bir işlemi durdurduğunda kaydı burada görünür.\r\n");
                else
                    builder.AddMarkupContent(60, "Daha geniş bir dönem seçerek eski kayıtlara bakabilirsiniz.\r\n");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(61, "<p>Bu filtreye uyan kayıt yok.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "fs-card fs-grid-card");
            builder.AddMarkupContent(64, "<div class=\"fs-grid-head fs-log-grid\"><span>Zaman</span>\r\n                <span>İşlem</span>\r\n                <span>Mesaj</span>\r\n                <span>Kontrol</span>\r\n                <span>Kayıt</span>\r\n                <span>Kullanıcı</span>\r\n                <span>Şirket</span></div>");

            // Rows are shown newest first by OccurredAt; ties keep their Records order because
            // OrderByDescending is stable.
            foreach (var entry in Filtered.OrderByDescending(k => k.Row.OccurredAt))
            {
                var row = entry.Row;

                builder.OpenElement(65, "div");
                // Rows with a non-null Error get the extra "silent" class; otherwise the class
                // string just ends with a space.
                builder.AddAttribute(66, "class", "fs-grid-row fs-log-grid " + (row.Error is not null ? "silent" : null));

                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "fs-log-time fs-mono");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "gun");
                // Both the day and the time cells convert OccurredAt through Clock.ToLocal, so Gun
                // compares against Clock.Today on the same local basis.
                builder.AddContent(71, Gun(Clock.ToLocal(row.OccurredAt)));
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                            ");
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "saat");
                builder.AddContent(75, Clock.ToLocal(row.OccurredAt).ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n\r\n                        ");

                builder.OpenElement(77, "span");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "fs-op " + OpSinifi(row.Operation));
                builder.AddContent(80, OperationName(row.Operation));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(81, "\r\n\r\n                        ");

                builder.OpenElement(82, "span");
                builder.AddAttribute(83, "class", "fs-log-msg");
                // The tooltip prefers Error over Message, matching the visible text chosen just
                // below.
                builder.AddAttribute(84, "title", row.Error ?? row.Message);
                if (row.Error is not null)
                {
                    builder.AddMarkupContent(85, "<span class=\"flag\">Kural çalışamadı, işlem geçti.</span>\r\n                                ");
                    builder.OpenElement(86, "span");
                    builder.AddAttribute(87, "class", "fs-mono err");
                    builder.AddContent(88, row.Error);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(89, row.Message);
                }
                // FieldValues is appended inside the message cell only when it has non-whitespace
                // content, in both the error and message cases.
                if (!string.IsNullOrWhiteSpace(row.FieldValues))
                {
                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "fs-log-values fs-mono");
                    builder.AddAttribute(92, "title", row.FieldValues);
                    builder.AddContent(93, row.FieldValues);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(94, "\r\n\r\n                        ");

                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "fs-ctl-name");
                // A row with a ControlId links to that control's page; without one, the rule name,
                // or a fixed fallback, is shown as dimmed text.
                if (entry.ControlId is { } controlId)
                {
                    builder.OpenElement(97, "a");
                    builder.AddAttribute(98, "href", $"/controls/{controlId}");
                    builder.AddAttribute(99, "class", "fs-event-link");
                    builder.AddAttribute(100, "title", row.RuleName);
                    builder.AddContent(101, row.RuleName ?? "kontrol");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "ad fs-cell-dim");
                    builder.AddAttribute(104, "title", "Bu kontrol silinmiş");
                    builder.AddContent(105, row.RuleName ?? "silinmiş");
                    builder.CloseElement();
                }
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "alt fs-mono");
                builder.AddContent(108, row.TableName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(109, "\r\n\r\n                        ");

                builder.OpenElement(110, "span");
                builder.AddAttribute(111, "class", "fs-mono fs-cell-dim");
                builder.AddAttribute(112, "title", row.RecordLabel);
                // A blank or whitespace RecordLabel shows a dash, while the title still receives
                // the raw value.
                builder.AddContent(113, string.IsNullOrWhiteSpace(row.RecordLabel) ? "—" : row.RecordLabel);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\r\n                        ");

                builder.OpenElement(115, "span");
                builder.AddAttribute(116, "class", "fs-cell-dim");
                builder.AddContent(117, UserNameOf(row.UserNo));
                builder.CloseElement();
                builder.AddMarkupContent(118, "\r\n                        ");

                builder.OpenElement(119, "span");
                builder.AddAttribute(120, "class", "fs-cell-company");
                builder.OpenElement(121, "span");
                builder.AddAttribute(122, "class", "fs-mono");
                builder.AddContent(123, row.CompanyCode);
                builder.CloseElement();
                // Label is looked up twice per row; an unknown code or a failed catalog load
                // leaves only the code span.
                if (!string.IsNullOrWhiteSpace(Label(row.CompanyCode)))
                {
                    builder.OpenElement(124, "span");
                    builder.AddAttribute(125, "class", "ad");
                    builder.AddContent(126, Label(row.CompanyCode));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// SelectedCompany is seeded before the first LoadAsync, so the initial read is already
    /// filtered by company.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(CompanyFilter)) SelectedCompany = CompanyFilter;
        return LoadAsync();
    }

    /// <summary>
    /// Applies the status tab first, then a trimmed, case-insensitive substring search over five
    /// text fields, and builds a new list on every read.
    /// </summary>
    private List<ViolationEntry> Filtered
    {
        get
        {
            IEnumerable<ViolationEntry> rows = Records;

            // StatusTab is not a time range; "hepsi" or any other value falls through
            // and keeps every row.
            switch (StatusTab)
            {
                case "engel": rows = rows.Where(k => k.Row.Error is null); break;
                case "hata": rows = rows.Where(k => k.Row.Error is not null); break;
            }

            // A whitespace-only Search counts as no search, and Trim lets a needle typed with
            // leading or trailing spaces still match.
            if (!string.IsNullOrWhiteSpace(Search))
            {
                var needle = Search.Trim();
                rows = rows.Where(k => Icerir(k.Row.Message, needle)
                                        || Icerir(k.Row.RuleName, needle)
                                        || Icerir(k.Row.RecordLabel, needle)
                                        || Icerir(k.Row.Error, needle)
                                        || Icerir(k.Row.FieldValues, needle));
            }

            return rows.ToList();
        }
    }

    /// <summary>
    /// Null text counts as empty, so it never contains a non-empty needle; the comparison is
    /// ordinal, so case folding does not follow culture rules.
    /// </summary>
    private static bool Icerir(string? text, string needle)
        => (text ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loading is reset in finally by the latest load so the progress bar goes away even when the
    /// violation read throws; a failing company or user lookup only degrades labels.
    /// </summary>
    private async Task LoadAsync()
    {
        // Example: a period click starts load 1 and a company pick starts load 2. When load 1
        // finishes later it sees load != Loads, so it skips both Records and Loading and leaves
        // them to load 2.
        var load = ++Loads;
        Loading = true;
        try
        {
            try
            {
                Companies = await Catalog.ListAsync();
            }
            catch
            {
                // Şirket kataloğu alınamadı; ham kodlarla göstermeye devam ederiz.
                Companies = [];
            }

            // Keys must be unique under ordinal comparison; a duplicate Code makes ToDictionary
            // throw outside the inner catch, which ends the load with Records unchanged, while the
            // finally block still clears Loading.
            Labels = Companies.ToDictionary(v => v.Code, v => v.Name, StringComparer.Ordinal);

            // Mikro kullanıcı No → ad. Kayıtlar id'yi tutar; adı Mikro'dan çekeriz.
            try
            {
                var users = await Users.UsersAsync();
                // A duplicate No throws inside this try, so it lands in the catch and every user
                // falls back to the raw number.
                MikroUsers = users.ToDictionary(u => u.No, u => u.Label);
            }
            catch
            {
                // Mikro erişilemiyorsa ham No'yu göstereceğiz.
                MikroUsers = new Dictionary<int, string>();
            }

            // The period limit is applied by the service, so changing Donem needs a reload, while
            // StatusTab and Search only filter the at most 200 rows already held in Records.
            var rows = await ViolationLog.ReadAsync(SelectedCompany, onlyErrors: false, take: 200, since: DonemBaslangici);
            // If ReadAsync throws, this line is skipped and the exception leaves after the finally
            // block runs, so Records keeps the previous rows.
            if (load == Loads) Records = rows.ToList();
        }
        finally
        {
            if (load == Loads) Loading = false;
        }
    }

    /// <summary>
    /// Sets the filter before reloading so that LoadAsync reads with the new company; Donem,
    /// StatusTab and Search are kept.
    /// </summary>
    private async Task CompanySelected(string? companyCode)
    {
        SelectedCompany = companyCode;
        await LoadAsync();
    }

    // Seçili dönemin başlangıcı; "Hepsi" için sınır yok.
    private DateTime? DonemBaslangici
    {
        get
        {
            // For "hafta", (6 + DayOfWeek) % 7 is the number of days since Monday: Monday gives 0,
            // Wednesday (3) gives 2 and Sunday (0) gives 6, so the week starts on Monday. "ay" and
            // "yil" take the first day of the current month or year.
            DateTime? local = Donem switch
            {
                "gun" => Clock.Today,
                "hafta" => Clock.Today.AddDays(-((6 + (int)Clock.Today.DayOfWeek) % 7)),
                "ay" => new DateTime(Clock.Today.Year, Clock.Today.Month, 1),
                "yil" => new DateTime(Clock.Today.Year, 1, 1),
                _ => null
            };

            // Tarayıcının gün başı UTC'ye çevrilir.
            return local is { } d ? Clock.ToUtc(d) : null;
        }
    }

    /// <summary>
    /// Only Donem changes here; the status tab and the search text carry over to the reloaded rows.
    /// </summary>
    private async Task DonemSecildi(string deger)
    {
        Donem = deger;
        await LoadAsync(); // aralık sunucuda kesilir
    }

    /// <summary>
    /// An empty value falls back to "hepsi"; any other unknown value is kept, and Filtered then
    /// keeps every row for it.
    /// </summary>
    private void StatusTabSelected(string deger) => StatusTab = string.IsNullOrEmpty(deger) ? "hepsi" : deger;

    /// <summary>
    /// Rebuilt on every render from Records; only the "hata" entry sets Uyar, which adds the warn
    /// class to its button.
    /// </summary>
    private IEnumerable<(string Deger, string Ad, int Say, bool Uyar)> Suzgecler =>
    [
        ("hepsi", "Hepsi", Records.Count, false),
        ("engel", "Engellenenler", Records.Count(k => k.Row.Error is null), false),
        ("hata", "Kural hataları", Records.Count(k => k.Row.Error is not null), true)
    ];

    /// <summary>
    /// First would throw if Donem were missing from Donemler, which cannot happen because Donem
    /// only takes Deger values from that array.
    /// </summary>
    private string DonemAdi => Donemler.First(d => d.Deger == Donem).Ad;

    /// <summary>
    /// Empty when the catalog lacks the code, which also covers a failed catalog load; the code
    /// itself is shown beside it.
    /// </summary>
    private string Label(string companyCode) => Labels.GetValueOrDefault(companyCode, "");

    /// <summary>
    /// A null user number shows a dash; a number missing from MikroUsers shows the fixed prefix
    /// with the number, for example "Kullanıcı 17".
    /// </summary>
    private string UserNameOf(int? no) =>
        no is { } n ? MikroUsers.GetValueOrDefault(n, $"Kullanıcı {n}") : "—";

    /// <summary>
    /// Expects a time already converted by Clock.ToLocal and returns fixed words for today and
    /// yesterday; older days get a tr-TR short date, for example "d MMM" for two days ago within
    /// the current year.
    /// </summary>
    private string Gun(DateTime an)
    {
        var bugun = Clock.Today;
        if (an.Date == bugun) return "Bugün";
        if (an.Date == bugun.AddDays(-1)) return "Dün";

        // Yıl içindeyken yılı göstermek gereksiz kalabalık; başka yılda ise şart.
        return an.ToString(an.Year == bugun.Year ? "d MMM" : "d MMM yy",
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
    }

    /// <summary>
    /// Maps the stored operation byte to its display name; any value other than 1, 2 and 3 shows a
    /// dash.
    /// </summary>
    private static string OperationName(byte islem) => islem switch
    {
        1 => "Ekleme",
        2 => "Güncelleme",
        3 => "Silme",
        _ => "—"
    };

    /// <summary>
    /// Gives the CSS modifier for the same codes, appended after "fs-op"; unknown codes add
    /// nothing.
    /// </summary>
    private static string OpSinifi(byte islem) => islem switch
    {
        1 => "ekle",
        2 => "guncelle",
        3 => "sil",
        _ => ""
    };

}
