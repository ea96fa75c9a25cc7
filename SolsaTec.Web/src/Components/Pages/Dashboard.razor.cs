/*
 * Renders the landing page, which requires an authorized user, as a hand-written render tree. A
 * loading bar shows until LoadAsync finishes. After that the page shows headline counts, a
 * seven-day bar chart, notes from the trigger checker's latest report, a list of controls that
 * need attention, per-company cards and the latest blocked operations. OnInitializedAsync calls
 * LoadAsync, which reads the company catalog into code-keyed lookups and then reads the dashboard
 * snapshot into Data; each later section renders from that snapshot plus TriggerWatch.Last. Times
 * and day labels go through Clock, which is set up after the first render and triggers a second
 * render when its setup call returns true.
 */
using System.Globalization;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using MudBlazor;

using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Components.Pages;

/// <summary>
/// Giriş sayfası — sistemin sağlık durumu.
///
/// Üç soruya cevap verir: iş düzgün mü gidiyor (sayılar),
/// kaçanlar ne (son engellenenler), şu an kimin ilgilenmesi gerekiyor
/// (bekleyenler ve hatalı doğrulanmışlar). Her öge bir yere götürür — metin
/// olarak bırakmak göz ardı edilmesini kolaylaştırıyordu.
/// </summary>
[Authorize]
[Route("/")]
public class Dashboard : ComponentBase
{
    /// <summary>
    /// Inline SVG markup, emitted as raw markup only in the silent-controls metric head and only
    /// when at least one control is silent.
    /// </summary>
    private const string WarnIcon13 = "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 9v4\"></path><path d=\"M12 17h.01\"></path><path d=\"M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"></path></svg>";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ClientClock Clock { get; set; } = null!;
    /// <summary>
    /// Read synchronously during rendering through its Last property, which can be null; the page
    /// only displays that report and never starts a check itself.
    /// </summary>
    [Inject] private TriggerChecker TriggerWatch { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Supplies the company list whose code, label and name fill the Labels and NamesByCode
    /// lookups.
    /// </summary>
    [Inject] private MikroCompanyService Catalog { get; set; } = null!;
    [Inject] private DashboardService Overview { get; set; } = null!;

    /// <summary>
    /// Starts empty and is replaced in LoadAsync; it falls back to an empty list when the catalog
    /// call throws.
    /// </summary>
    private IReadOnlyList<MikroCompany> Companies = [];
    /// <summary>
    /// Maps company code to display label with ordinal keys; it starts empty so Label can run
    /// safely before loading finishes.
    /// </summary>
    private IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>();
    /// <summary>
    /// Maps company code to company name with ordinal keys; Name returns an empty string for any
    /// code that is missing here.
    /// </summary>
    private IReadOnlyDictionary<string, string> NamesByCode =
        new Dictionary<string, string>();
    /// <summary>
    /// Stays null until the overview read completes; every data-driven section checks it with a
    /// pattern match before reading it.
    /// </summary>
    private DashboardData? Data;
    /// <summary>
    /// Starts true so the first render, which can happen before OnInitializedAsync completes, shows
    /// the progress bar rather than an empty page.
    /// </summary>
    private bool Loading = true;

    /// <summary>
    /// The integer passed to each builder call is a fixed sequence number that Blazor uses to diff
    /// renders. Each one must stay a hard-coded constant in source order, including inside loops,
    /// where every iteration reuses the same numbers. If a number is computed or reordered,
    /// elements are matched wrongly between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title is passed to PageTitle as ChildContent, so the browser tab shows it without
        // adding anything to the page body.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Genel Bakış — SolsaTec")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fs-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fs-toolbar");
        builder.AddMarkupContent(8, "<h1>Genel bakış</h1>");
        // The toolbar note only appears once a snapshot exists. Its control count is Running +
        // Stopped + Silent, the same sum ControlTotal gives; for example 7 running, 2 stopped and
        // 1 silent shows 10.
        if (Data is { } head)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "fs-toolbar-note");
            builder.AddContent(11, head.Running + head.Stopped + head.Silent);
            builder.AddMarkupContent(12, " kontrol · ");
            builder.AddContent(13, head.Companies.Count);
            builder.AddMarkupContent(14, " şirket");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Each failure string in the snapshot becomes its own warning note above the body. Nothing
        // shows while Data is null, because the null case falls back to an empty array.
        foreach (var failure in Data?.Failures ?? Array.Empty<string>())
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "fs-note warn");
            builder.OpenElement(17, "span");
            builder.AddContent(18, failure);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Loading wins over Data. If loading has ended and Data is still null, only the toolbar
        // and any failure notes are rendered.
        if (Loading)
        {
            builder.OpenComponent<MudProgressLinear>(19);
            builder.AddComponentParameter(20, "Indeterminate", true);
            builder.AddComponentParameter(21, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (Data is { } data)
        {
            // Sayılar
            builder.OpenElement(22, "div");
            // The four metric tiles are running controls, silent controls, blocked today with the
            // overall total, and the seven-day trend.
            builder.AddAttribute(23, "class", "fs-metrics");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "fs-metric");
            builder.AddMarkupContent(26, "<span class=\"fs-metric-label\">Çalışıyor</span>\r\n                ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "fs-metric-value fs-num");
            builder.AddContent(29, data.Running);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n                ");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "fs-metric-sub");
            // The subline reads as "N of total", where the total comes from ControlTotal and the
            // part is data.Running.
            builder.AddContent(33, ControlTotal);
            builder.AddMarkupContent(34, " kontrolün ");
            builder.AddContent(35, data.Running);
            builder.AddContent(36, " tanesi");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n\r\n            ");

            builder.OpenElement(38, "div");
            // When nothing is silent, the expression appends null, which leaves only the plain
            // tile class; the warn class and icon appear together only when Silent > 0.
            builder.AddAttribute(39, "class", "fs-metric " + (data.Silent > 0 ? "warn" : null));
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "fs-metric-head");
            if (data.Silent > 0)
                builder.AddMarkupContent(42, WarnIcon13);
            builder.AddMarkupContent(43, "<span class=\"fs-metric-label\">Sessiz kalan</span>");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "fs-metric-value fs-num");
            builder.AddContent(47, data.Silent);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                ");
            builder.AddMarkupContent(49, "<div class=\"fs-metric-sub\">aktif ama denetlemiyor</div>");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n\r\n            ");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "fs-metric");
            builder.AddMarkupContent(53, "<span class=\"fs-metric-label\">Bugün engellenen</span>\r\n                ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "fs-metric-value fs-num");
            builder.AddContent(56, data.BlockedToday);
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                ");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "fs-metric-sub fs-num");
            builder.AddContent(60, "toplam ");
            builder.AddContent(61, data.BlockedTotal);
            builder.AddContent(62, " engelleme");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n\r\n            ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "fs-metric");
            builder.AddMarkupContent(66, "<span class=\"fs-metric-label\">Son 7 gün</span>\r\n                ");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "fs-spark");
            // Select pairs each trend count with its index. The last index gets the today class,
            // so the newest day must come last in Trend.
            foreach (var (count, day) in data.Trend.Select((v, i) => (v, i)))
            {
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "fs-spark-bar " + (day == data.Trend.Count - 1 ? "today" : null));
                // Max is evaluated only inside the loop, so an empty Trend never calls Max on an
                // empty sequence. Bar height goes through Percent: with counts 0, 3 and 12 the
                // heights are 4%, 25% and 100%.
                builder.AddAttribute(71, "style", "height: " + Percent(count, data.Trend.Max()) + "%;");
                // The hover title pairs DayLabel for that index with the raw count.
                builder.AddAttribute(72, "title", $"{DayLabel(day)}: {count}");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n                ");
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "fs-metric-sub fs-num");
            // The footer is the plain sum of the trend counts, which is 0 for an empty Trend.
            builder.AddContent(76, data.Trend.Sum());
            builder.AddContent(77, " engelleme");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Kayıt izleyici uyarıları
            var report = TriggerWatch.Last;
            // The notes are skipped both when no check has run yet and when the last check found
            // nothing.
            if (report is not null && report.Issues.Count > 0)
            {
                // Issues are split by their Missing flag. Missing ones get a warning note with a
                // hint to re-save a control, and all others get an info note that points to the
                // upgrade page.
                var missing = report.Issues.Where(i => i.Missing).ToList();
                var outdated = report.Issues.Where(i => !i.Missing).ToList();

                if (missing.Count > 0)
                {
                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "fs-note warn");
                    builder.AddMarkupContent(80, "<svg width=\"15\" height=\"15\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 9v4\"></path><path d=\"M12 17h.01\"></path><path d=\"M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"></path></svg>\r\n                    ");
                    builder.OpenElement(81, "span");
                    builder.AddContent(82, missing.Count);
                    builder.AddMarkupContent(83, " tabloda kayıt izleyici yok, kuralları çalışmıyor:\r\n                        ");
                    // Each affected table is listed as company code · table name, and the entries
                    // are joined with the same separator.
                    builder.AddContent(84, string.Join(" · ", missing.Select(i => i.CompanyCode + " · " + i.TableName)));
                    builder.AddMarkupContent(85, "\r\n                        — o tablodaki bir kontrolü açıp kaydetmek geri kurar.\r\n                        ");
                    builder.OpenElement(86, "span");
                    builder.AddAttribute(87, "class", "dim");
                    builder.AddContent(88, "(");
                    // The check time is converted with Clock.ToLocal and shown only as hours and
                    // minutes.
                    builder.AddContent(89, Clock.ToLocal(report.CheckedAt).ToString("HH:mm"));
                    builder.AddContent(90, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (outdated.Count > 0)
                {
                    builder.OpenElement(91, "div");
                    builder.AddAttribute(92, "class", "fs-note info");
                    builder.AddMarkupContent(93, "<svg width=\"15\" height=\"15\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M12 11v5\"></path><path d=\"M12 8h.01\"></path></svg>\r\n                    ");
                    builder.OpenElement(94, "span");
                    builder.AddContent(95, outdated.Count);
                    builder.AddMarkupContent(96, " tabloda kayıt izleyici eski sürümde:\r\n                        ");
                    builder.AddContent(97, string.Join(" · ", outdated.Select(i => i.CompanyCode + " · " + i.TableName)));
                    builder.AddMarkupContent(98, "\r\n                        — ");
                    builder.AddMarkupContent(99, "<a href=\"/upgrade\">Sürüm yükseltme</a> sayfasından hepsi tek seferde güncellenir.\r\n                        ");
                    builder.OpenElement(100, "span");
                    builder.AddAttribute(101, "class", "dim");
                    builder.AddContent(102, "(");
                    builder.AddContent(103, Clock.ToLocal(report.CheckedAt).ToString("HH:mm"));
                    builder.AddContent(104, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // Dikkat gerektirenler
            if (data.Attention.Count > 0)
            {
                // Shown only when the snapshot lists controls needing attention. Each item is a
                // button rather than a link, and a click goes through OpenControl.
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "fs-panel warn");
                builder.AddMarkupContent(107, "<div class=\"fs-panel-head\"><h2>Dikkat gerektirenler</h2>\r\n                    <span>Bu kontroller hiçbir kaydı denetlemiyor.</span></div>");
                foreach (var item in data.Attention)
                {
                    // Only ValidationState.Failed counts as broken; every other state shows the
                    // waiting badge.
                    var broken = item.State == ValidationState.Failed;
                    builder.OpenElement(108, "button");
                    builder.AddAttribute(109, "type", "button");
                    builder.AddAttribute(110, "class", "fs-attn");
                    // The lambda captures the per-iteration foreach variable, so each button opens
                    // its own rule's page. Creating the callback with this as receiver lets the
                    // component handle the event.
                    builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenControl(item.RuleId)));
                    builder.OpenElement(112, "span");
                    builder.AddAttribute(113, "class", "fs-vs " + (broken ? "bad" : "wait"));
                    builder.AddContent(114, broken ? "Hatalı" : "Bekliyor");
                    builder.CloseElement();
                    builder.AddMarkupContent(115, "\r\n                        ");
                    builder.OpenElement(116, "span");
                    builder.AddAttribute(117, "class", "fs-attn-body");
                    builder.OpenElement(118, "span");
                    builder.AddAttribute(119, "class", "fs-cell-main");
                    builder.AddContent(120, item.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(121, "\r\n                            ");
                    builder.OpenElement(122, "span");
                    builder.AddAttribute(123, "class", "fs-attn-reason");
                    // A null Reason falls back to fixed text saying the control was saved but not
                    // yet validated.
                    builder.AddContent(124, item.Reason ?? "Kaydedildi ama henüz doğrulanmadı — çalışması için doğrulanması gerekiyor");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(125, "\r\n                        ");
                    builder.OpenElement(126, "span");
                    builder.AddAttribute(127, "class", "fs-mono fs-cell-dim");
                    builder.AddContent(128, item.TableName);
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\r\n                        ");
                    builder.OpenElement(130, "span");
                    builder.AddAttribute(131, "class", "fs-mono fs-cell-dim");
                    // Label shows the catalog label for the company code, or the code itself when
                    // the catalog has no entry for it.
                    builder.AddContent(132, Label(item.CompanyCode));
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\r\n                        ");
                    builder.AddMarkupContent(134, "<span class=\"fs-chevron\">›</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The split container wraps the company cards and the recent-blocks panel. It is
            // opened even when there are no companies, so the recent panel always renders.
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "fs-split");

            // Şirketlere göre
            if (data.Companies.Count > 0)
            {
                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "fs-panel");
                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "fs-panel-head");
                builder.AddMarkupContent(141, "<h2>Şirketlere göre</h2>\r\n                        ");
                builder.OpenElement(142, "span");
                builder.AddContent(143, data.Companies.Count);
                builder.AddMarkupContent(144, " şirket · kontrol sayısına göre");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(145, "\r\n\r\n                    ");

                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "fs-cocards");
                // Cards are sorted by control count, highest first, and ties are broken by ordinal
                // company code, so the order is stable between renders.
                foreach (var s in data.Companies
                             .OrderByDescending(c => c.Controls)
                             .ThenBy(c => c.Code, StringComparer.Ordinal))
                {
                    // The idle share is whatever is left of Controls after running, broken and
                    // pending. It is clamped at zero so the off segment never gets a negative
                    // width when those three add up to more than Controls.
                    var idle = Math.Max(0, s.Controls - s.Running - s.Broken - s.Pending);
                    builder.OpenElement(148, "a");
                    // CompanyClass picks one state colour per card, and BarHint builds the hover
                    // text from the same counts.
                    builder.AddAttribute(149, "class", "fs-cocard " + CompanyClass(s));
                    // CompanyUrl escapes the code, so any code becomes a single path segment.
                    builder.AddAttribute(150, "href", CompanyUrl(s.Code));
                    builder.AddAttribute(151, "title", BarHint(s));

                    builder.OpenElement(152, "span");
                    builder.AddAttribute(153, "class", "fs-cocard-head");
                    builder.OpenElement(154, "span");
                    builder.AddAttribute(155, "class", "ad");
                    builder.OpenElement(156, "span");
                    builder.AddAttribute(157, "class", "fs-mono kod");
                    builder.AddContent(158, s.Code);
                    builder.CloseElement();
                    builder.AddMarkupContent(159, "\r\n                                        ");
                    builder.OpenElement(160, "span");
                    builder.AddAttribute(161, "class", "isim");
                    builder.AddContent(162, Name(s.Code));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(163, "\r\n                                    <span class=\"fs-state-dot\"></span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(164, "\r\n\r\n                                ");

                    builder.OpenElement(165, "span");
                    builder.AddAttribute(166, "class", "fs-cocard-nums");
                    builder.OpenElement(167, "span");
                    builder.AddAttribute(168, "class", "fs-num buyuk");
                    builder.AddContent(169, s.Controls);
                    builder.CloseElement();
                    builder.AddMarkupContent(170, "\r\n                                    ");
                    builder.AddMarkupContent(171, "<span class=\"birim\">kontrol</span>");
                    // The blocked count only appears on cards with at least one blocked operation.
                    if (s.Blocked > 0)
                    {
                        builder.OpenElement(172, "span");
                        builder.AddAttribute(173, "class", "fs-num engel");
                        builder.AddAttribute(174, "title", "engellenen işlem");
                        builder.AddContent(175, s.Blocked);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\r\n\r\n                                ");

                    builder.OpenElement(177, "span");
                    builder.AddAttribute(178, "class", "fs-cocard-bar");
                    builder.OpenElement(179, "span");
                    builder.AddAttribute(180, "class", "p ok");
                    // The four segments are running, pending, broken and idle, each as a share of
                    // Controls. For Controls 10, Running 6, Pending 1 and Broken 1, idle is 2, so
                    // the widths are 60%, 10%, 10% and 20%, which add up to the full bar.
                    builder.AddAttribute(181, "style", "width: " + Part(s.Running, s) + "%");
                    builder.CloseElement();
                    builder.AddMarkupContent(182, "\r\n                                    ");
                    builder.OpenElement(183, "span");
                    builder.AddAttribute(184, "class", "p wait");
                    builder.AddAttribute(185, "style", "width: " + Part(s.Pending, s) + "%");
                    builder.CloseElement();
                    builder.AddMarkupContent(186, "\r\n                                    ");
                    builder.OpenElement(187, "span");
                    builder.AddAttribute(188, "class", "p bad");
                    builder.AddAttribute(189, "style", "width: " + Part(s.Broken, s) + "%");
                    builder.CloseElement();
                    builder.AddMarkupContent(190, "\r\n                                    ");
                    builder.OpenElement(191, "span");
                    builder.AddAttribute(192, "class", "p off");
                    builder.AddAttribute(193, "style", "width: " + Part(idle, s) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(194, "\r\n\r\n                                ");

                    builder.OpenElement(195, "span");
                    builder.AddAttribute(196, "class", "fs-cocard-foot");
                    // StateText gives the footer summary; it lists only non-zero counts.
                    builder.AddContent(197, StateText(s));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(198, "\r\n\r\n                    ");

                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "class", "fs-colegend");
                builder.OpenElement(201, "span");
                builder.AddMarkupContent(202, "<i class=\"ok\"></i>Çalışıyor ");
                builder.OpenElement(203, "b");
                builder.AddAttribute(204, "class", "fs-num");
                // The first three legend totals are sums over the company summaries, while the
                // stopped total comes from the snapshot's overall Stopped count.
                builder.AddContent(205, data.Companies.Sum(c => c.Running));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(206, "\r\n                        ");
                builder.OpenElement(207, "span");
                builder.AddMarkupContent(208, "<i class=\"wait\"></i>Denenmedi ");
                builder.OpenElement(209, "b");
                builder.AddAttribute(210, "class", "fs-num");
                builder.AddContent(211, data.Companies.Sum(c => c.Pending));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(212, "\r\n                        ");
                builder.OpenElement(213, "span");
                builder.AddMarkupContent(214, "<i class=\"bad\"></i>Hatalı ");
                builder.OpenElement(215, "b");
                builder.AddAttribute(216, "class", "fs-num");
                builder.AddContent(217, data.Companies.Sum(c => c.Broken));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(218, "\r\n                        ");
                builder.OpenElement(219, "span");
                builder.AddMarkupContent(220, "<i class=\"off\"></i>Durduruldu ");
                builder.OpenElement(221, "b");
                builder.AddAttribute(222, "class", "fs-num");
                builder.AddContent(223, data.Stopped);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Son engellenenler
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "fs-panel");
            // The panel header always links to the full violations list, whether or not there are
            // recent rows.
            builder.AddMarkupContent(226, "<div class=\"fs-panel-head\"><h2>Son engellenenler</h2>\r\n                    <a href=\"/violations\">tümü</a></div>");
            // An empty Recent list shows a placeholder instead of the scroll area.
            if (data.Recent.Count == 0)
            {
                builder.AddMarkupContent(227, "<div class=\"fs-empty\"><p>Henüz engellenen işlem yok.</p></div>");
            }
            else
            {
                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "fs-scroll");
                foreach (var entry in data.Recent)
                {
                    Violation row = entry.Row;
                    builder.OpenElement(230, "div");
                    // Rows whose Error is set get an error class, and their text comes from the
                    // error branch below instead of the message.
                    builder.AddAttribute(231, "class", "fs-event " + (row.Error != null ? "error" : null));

                    builder.OpenElement(232, "div");
                    builder.AddAttribute(233, "class", "fs-event-time");
                    // The hover title shows the full local date and time to the second, while the
                    // visible text shows only hours and minutes.
                    builder.AddAttribute(234, "title", Clock.ToLocal(row.OccurredAt).ToString("dd.MM.yyyy HH:mm:ss"));
                    builder.AddContent(235, Clock.ToLocal(row.OccurredAt).ToString("HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(236, "\r\n                            ");

                    builder.OpenElement(237, "div");
                    builder.AddAttribute(238, "class", "fs-event-body");
                    builder.OpenElement(239, "div");
                    builder.AddAttribute(240, "class", "fs-event-main");
                    // A row with an error means the rule could not run and the operation went
                    // through, so the error text replaces the block message.
                    if (row.Error != null)
                    {
                        builder.AddMarkupContent(241, "<span class=\"fs-event-flag\">Kural çalışamadı, işlem geçti</span>\r\n                                        ");
                        builder.OpenElement(242, "span");
                        builder.AddContent(243, row.Error);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(244, row.Message);
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(245, "\r\n                                ");

                    builder.OpenElement(246, "div");
                    builder.AddAttribute(247, "class", "fs-event-meta");
                    builder.OpenElement(248, "span");
                    // OpSinifi and OperationName map the same operation codes, so the CSS class
                    // and the label always stay paired.
                    builder.AddAttribute(249, "class", "fs-op " + OpSinifi(row.Operation));
                    builder.AddContent(250, OperationName(row.Operation));
                    builder.CloseElement();
                    // A control id is present only when the control still exists. Without one, the
                    // rule name is shown as plain text with a deleted tooltip, and a missing name
                    // falls back to the deleted wording.
                    if (entry.ControlId is Guid controlId)
                    {
                        builder.OpenElement(251, "a");
                        // Same URL form that OpenControl navigates to for attention items.
                        builder.AddAttribute(252, "href", $"/controls/{controlId}");
                        builder.AddAttribute(253, "class", "fs-event-link");
                        builder.AddContent(254, row.RuleName ?? "kontrol");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(255, "span");
                        builder.AddAttribute(256, "title", "Bu kontrol silinmiş");
                        builder.AddContent(257, row.RuleName ?? "kural silinmiş");
                        builder.CloseElement();
                    }
                    builder.OpenElement(258, "span");
                    builder.AddAttribute(259, "class", "fs-mono");
                    builder.AddContent(260, Label(entry.Row.CompanyCode));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// All loading happens once, at initialization; nothing on the page reloads the data
    /// afterwards.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// JS interop can only run after the component has rendered, so the clock is set up here on the
    /// first render. When the call returns true, the page renders again so times and day labels are
    /// recomputed through Clock.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && await Clock.EnsureAsync(JS))
            StateHasChanged();
    }

    /// <summary>
    /// Navigation for attention buttons, matching the href used by the recent-block links.
    /// </summary>
    private void OpenControl(Guid id) => Nav.NavigateTo($"/controls/{id}");

    /// <summary>
    /// Escaping keeps reserved characters inside the code from changing the route; for example a
    /// code with a space becomes %20 inside one segment.
    /// </summary>
    private static string CompanyUrl(string code) => $"/companies/{Uri.EscapeDataString(code)}";

    /// <summary>
    /// Integer percent of the largest value, with a floor of 4 so zero or tiny days still show a
    /// visible bar. For example 1 of 3 gives 33 because of truncation, 0 of 12 gives 4, and an
    /// all-zero trend gives 4 for every bar.
    /// </summary>
    private static int Percent(int value, int enYuksek)
        => enYuksek > 0 ? Math.Max(4, value * 100 / enYuksek) : 4;

    private async Task LoadAsync()
    {
        // Set again here so the loading bar shows even if this method is called again later.
        Loading = true;
        try
        {
            // Şirket seçici Mikro'dan geliyor — ilk açılışta yavaş olabiliyor,
            // geciktiğinde boş liste yetiyor, sayfanın geri kalanını bekletmiyor.
            try { Companies = await Catalog.ListAsync(); }
            catch { Companies = []; }
            // ToDictionary throws on a duplicate company code. That would leave Data unset, but
            // the finally block still clears Loading.
            Labels = Companies.ToDictionary(v => v.Code, v => v.Label, StringComparer.Ordinal);
            NamesByCode = Companies.ToDictionary(v => v.Code, v => v.Name, StringComparer.Ordinal);

            // If this read throws, the exception leaves OnInitializedAsync after the finally block
            // has run, and Data keeps its previous value.
            Data = await Overview.ReadAsync();
        }
        finally { Loading = false; }
    }

    /// <summary>
    /// An unknown code falls back to itself, so a row always shows something identifiable.
    /// </summary>
    private string Label(string code) => Labels.GetValueOrDefault(code, code);
    /// <summary>
    /// An unknown code gives an empty name, so the card shows only the code.
    /// </summary>
    private string Name(string code) => NamesByCode.GetValueOrDefault(code, "");

    /// <summary>
    /// Floating-point share formatted with the invariant culture, so CSS always gets a dot as the
    /// decimal mark; for example 1 of 3 gives "33.33". A company with zero controls gives "0" for
    /// every segment and avoids a division by zero.
    /// </summary>
    private static string Part(int value, CompanySummary company)
        => company.Controls > 0
            ? (value * 100.0 / company.Controls).ToString("0.##", CultureInfo.InvariantCulture)
            : "0";

    /// <summary>
    /// Priority is broken, then pending, then ok. A company with 2 broken and 5 pending controls is
    /// marked bad.
    /// </summary>
    private static string CompanyClass(CompanySummary s) => s switch
    {
        { Broken: > 0 } => "bad",
        { Pending: > 0 } => "wait",
        _ => "ok"
    };

    /// <summary>
    /// Zero before the snapshot arrives; otherwise running, stopped and silent added together.
    /// </summary>
    private int ControlTotal => Data is null ? 0 : Data.Running + Data.Stopped + Data.Silent;

    /// <summary>
    /// The control count always comes first, and each other count is added only when it is above
    /// zero. Controls 5, Running 3, Blocked 2 gives "5 kontrol · 3 çalışıyor · 2 engelleme".
    /// </summary>
    private static string BarHint(CompanySummary c)
    {
        var parts = new List<string> { $"{c.Controls} kontrol" };
        if (c.Running > 0) parts.Add($"{c.Running} çalışıyor");
        if (c.Pending > 0) parts.Add($"{c.Pending} denenmedi");
        if (c.Broken > 0) parts.Add($"{c.Broken} hatalı");
        if (c.Blocked > 0) parts.Add($"{c.Blocked} engelleme");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Lists running, broken and pending counts in that order, skipping zeros. When all three are
    /// zero, fixed text is returned instead of an empty string.
    /// </summary>
    private static string StateText(CompanySummary s)
    {
        var parts = new List<string>();
        if (s.Running > 0) parts.Add($"{s.Running} çalışıyor");
        if (s.Broken > 0) parts.Add($"{s.Broken} hatalı");
        if (s.Pending > 0) parts.Add($"{s.Pending} bekliyor");
        return parts.Count == 0 ? "çalışan kontrol yok" : string.Join(" · ", parts);
    }

    /// <summary>
    /// The index is counted back from the end of a seven-slot trend: index 6 is today and index 0
    /// is six days earlier, reached through AddDays(index - 6).
    /// </summary>
    private string DayLabel(int index)
    {
        // Grafiği yerel takvimin bugünü üzerinden kurduk; etiketler de aynı üzerinden,
        // yoksa gece yarısına yakın saatte iki bar karışıyordu.
        var date = Clock.Today.AddDays(index - 6);
        if (index == 6) return "Bugün";
        if (index == 5) return "Dün";
        // Other days use the Turkish culture, so the result is the day number followed by the full
        // month name.
        return date.ToString("d MMMM", new CultureInfo("tr-TR"));
    }

    /// <summary>
    /// Operation codes 1, 2 and 3 map to insert, update and delete; any other value shows a dash.
    /// </summary>
    private static string OperationName(byte islem)
        => islem switch { 1 => "Ekleme", 2 => "Güncelleme", 3 => "Silme", _ => "—" };

    /// <summary>
    /// Same codes as OperationName; unknown values give an empty class, so the badge keeps only its
    /// base style.
    /// </summary>
    private static string OpSinifi(byte islem)
        => islem switch { 1 => "ekle", 2 => "guncelle", 3 => "sil", _ => "" };
}
