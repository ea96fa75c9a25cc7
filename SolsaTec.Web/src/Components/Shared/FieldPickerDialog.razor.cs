/*
 * Renders a dialog that lists field options with a text search and two single-select chip filters,
 * one by group and one by value kind, and hands the chosen fields back through the cascaded dialog
 * instance. Each render rebuilds the visible list from Fields and three pieces of state: the
 * search text, the group and the kind. In single-select mode a row click closes the dialog at once
 * with that one field. In multi-select mode clicks toggle keys in a set, and Ekle returns the
 * picked fields sorted by Order. Vazgeç cancels the dialog.
 */
using SolsaTec.Domain.Catalog;
using SolsaTec.Web.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SolsaTec.Web.Components.Shared;

public class FieldPickerDialog : ComponentBase
{
    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    private const string TickIcon =
        "<svg width=\"11\" height=\"11\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#fff\" stroke-width=\"3.2\"><path d=\"M20 6L9 17l-5-5\"></path></svg>";

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog and null-forgiven; Pick, Confirm and Close all
    /// end the dialog through it, so it must be present before any of them run.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance Dialog { get; set; } = null!;

    [Parameter, EditorRequired] public IReadOnlyList<FieldOption> Fields { get; set; } = [];

    [Parameter] public string TableName { get; set; } = "";

    /// <summary>Çoklu seçim — satır başına onay kutusu, alttan toplu <c>Ekle</c>.</summary>
    [Parameter] public bool MultiSelect { get; set; }

    /// <summary>
    /// Bound to the search box; an empty string turns text filtering off in Matches.
    /// </summary>
    private string Search = "";

    // "all" | "business" | "record" | "system" | "view"
    private string Group = "all";

    // "any" | "list" | "text" | "number" | "date" | "bool"
    private string Kind = "any";

    /// <summary>
    /// Holds the keys of fields toggled on in multi-select mode, compared ordinally and so
    /// case-sensitively. Confirm maps these keys back to Fields, so every field sharing a picked
    /// key is returned.
    /// </summary>
    private readonly HashSet<string> Picked = new(StringComparer.Ordinal);

    /// <summary>
    /// Passes the three fragment methods to MudDialog as method groups, so each one reads the
    /// current state whenever it is invoked.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "max-width:1000px;");
        builder.AddComponentParameter(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(3, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(4, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-sec-head");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "fs-sec-title");
        // The title switches to the plural form in multi-select mode.
        b.AddContent(4, MultiSelect ? "Alanları seç" : "Alan seç");
        b.CloseElement();
        b.AddContent(5, " ");
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "fs-hint");
        b.AddContent(8, TableName);
        b.AddContent(9, " · tablodaki sırayla");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // Computed once per render so that the count label and the grid read the same list.
        var filtered = Filtered;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-picker");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "fs-picker-search");
        b.OpenComponent<MudTextField<string>>(4);
        b.AddComponentParameter(5, "Immediate", true);
        b.AddComponentParameter(6, "Placeholder", "Alan ara…");
        b.AddComponentParameter(7, "Variant", Variant.Outlined);
        b.AddComponentParameter(8, "Margin", Margin.Dense);
        b.AddComponentParameter(9, "AutoFocus", true);
        b.AddComponentParameter(10, "Adornment", Adornment.Start);
        b.AddComponentParameter(11, "AdornmentIcon", SearchIcon);
        b.AddComponentParameter(12, "Value", Search);
        // With Immediate set, each keystroke writes Search, so the list and all chip counts
        // refresh while typing.
        b.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Search = value));
        b.CloseComponent();
        b.AddContent(14, " ");
        b.OpenElement(15, "span");
        b.AddAttribute(16, "class", "fs-hint");
        // Shows visible out of total, for example "12 / 40 alan" when 12 of 40 fields pass the
        // filters.
        b.AddContent(17, filtered.Count);
        b.AddContent(18, " / ");
        b.AddContent(19, Fields.Count);
        b.AddContent(20, " alan");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "fs-picker-filters");
        // Each group chip counts its own group combined with the currently selected kind and the
        // search text, so the number previews what choosing that chip would show.
        RenderChipSet(b, 23, Group, GroupSelected, c =>
        {
            RenderChip(c, 0, "all", "Tümü ", Count("all", null));
            RenderChip(c, 1, "business", "İş alanları ", Count("business", null));
            RenderChip(c, 2, "record", "Kayıt bilgileri ", Count("record", null));
            RenderChip(c, 3, "system", "Sistem ", Count("system", null));
            // The view chip appears only when at least one field comes from a view column.
            if (Fields.Any(a => a.Alan.Source == FieldSource.ViewColumn))
                RenderChip(c, 4, "view", "Görünüm ", Count("view", null));
        });
        b.AddContent(24, " ");
        RenderChipSet(b, 25, Kind, KindSelected, c =>
        {
            // "Her tip" carries no count. The other kind chips combine their kind with the
            // selected group and the search text.
            RenderChip(c, 0, "any", "Her tip", null);
            RenderChip(c, 1, "list", "Seçim listesi ", Count(null, "list"));
            RenderChip(c, 2, "text", "Metin ", Count(null, "text"));
            RenderChip(c, 3, "number", "Sayı ", Count(null, "number"));
            RenderChip(c, 4, "date", "Tarih ", Count(null, "date"));
            RenderChip(c, 5, "bool", "Evet/Hayır ", Count(null, "bool"));
        });
        b.CloseElement();

        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "fs-picker-body");
        if (filtered.Count == 0)
        {
            b.AddMarkupContent(28, "<div class=\"fs-empty\" style=\"padding:28px;\">Bu süzgece uyan alan yok.</div>");
        }
        else
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "fs-picker-grid");
            // Every row is emitted with sequence 31; RenderOption opens a region per row so the
            // rows' inner sequence numbers don't clash.
            foreach (var field in filtered)
                RenderOption(b, 31, field);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderOption(RenderTreeBuilder b, int seq, FieldOption field)
    {
        // Drives the row highlight and, in multi-select mode, the tick mark.
        var on = Picked.Contains(field.Key);

        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        // When the row is off, the null concatenates as empty, leaving only the base class.
        b.AddAttribute(1, "class", "fs-opt-row " + (on ? "on" : null));
        // The click goes to Pick, which either closes the dialog or toggles the row, depending on
        // MultiSelect.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(field)));
        if (MultiSelect)
        {
            b.OpenElement(3, "span");
            b.AddAttribute(4, "class", "fs-tick " + (on ? "on" : null));
            if (on)
                b.AddMarkupContent(5, TickIcon);
            b.CloseElement();
        }
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "fs-opt-text");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "fs-opt-name");
        b.AddContent(10, field.Name);
        b.AddContent(11, " ");
        b.OpenElement(12, "span");
        b.AddAttribute(13, "class", "fs-opt-tag");
        b.AddContent(14, field.TipAdi);
        b.CloseElement();
        // System and record-info fields get an extra tag; normal fields and view columns show only
        // their type tag.
        if (field.Group == FieldGroup.Hidden)
            b.AddMarkupContent(15, "<span class=\"fs-opt-tag\">sistem</span>");
        else if (field.Group == FieldGroup.RecordInfo)
            b.AddMarkupContent(16, "<span class=\"fs-opt-tag\">kayıt bilgisi</span>");
        b.CloseElement();
        b.AddContent(17, " ");
        b.OpenElement(18, "span");
        b.AddAttribute(19, "class", "fs-opt-key");
        b.AddContent(20, field.Key);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "fs-hint");
        b.AddAttribute(2, "style", "margin-right:auto; padding-left:8px;");
        // The count text appears only in multi-select mode with at least one pick. The span is
        // still rendered when empty, and its auto right margin keeps the buttons pushed to the
        // right.
        if (MultiSelect && Picked.Count > 0)
        {
            b.AddContent(3, Picked.Count);
            b.AddContent(4, " alan seçildi");
        }
        b.CloseElement();
        b.AddContent(5, " ");

        b.OpenComponent<MudButton>(6);
        b.AddComponentParameter(7, "Variant", Variant.Text);
        b.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddComponentParameter(9, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Vazgeç")));
        b.CloseComponent();

        if (MultiSelect)
        {
            b.OpenComponent<MudButton>(10);
            b.AddComponentParameter(11, "Variant", Variant.Filled);
            b.AddComponentParameter(12, "Color", Color.Primary);
            // Stays disabled until at least one field is picked, so Confirm never closes the
            // dialog with an empty list.
            b.AddComponentParameter(13, "Disabled", Picked.Count == 0);
            b.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            b.AddComponentParameter(15, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Ekle")));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Wraps a single-selection chip set bound to one string of state. The region lets both chip
    /// sets reuse the same inner sequence numbers.
    /// </summary>
    private void RenderChipSet(RenderTreeBuilder b, int seq, string selected, Action<string> selectedChanged, RenderFragment chips)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudChipSet<string>>(0);
        b.AddComponentParameter(1, "SelectedValue", selected);
        b.AddComponentParameter(2, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, selectedChanged));
        b.AddComponentParameter(3, "SelectionMode", SelectionMode.SingleSelection);
        b.AddComponentParameter(4, "CheckMark", true);
        b.AddComponentParameter(5, "Class", "fs-picker-chips");
        b.AddComponentParameter(6, "ChildContent", chips);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// A null count renders the label alone, as with the "Her tip" chip.
    /// </summary>
    private static void RenderChip(RenderTreeBuilder b, int seq, string value, string label, int? count)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudChip<string>>(0);
        b.AddComponentParameter(1, "Value", value);
        b.AddComponentParameter(2, "Size", Size.Small);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, label);
            if (count is { } n)
            {
                c.OpenElement(1, "span");
                c.AddAttribute(2, "class", "fs-chip-n");
                c.AddContent(3, n);
                c.CloseElement();
            }
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// "business" excludes view columns even when their Group is Normal. "record" and "system"
    /// don't look at the source, so a view column in the RecordInfo group appears under both record
    /// and view. Any other value, including "all", matches every field.
    /// </summary>
    private static bool InGroup(FieldOption a, string group) => group switch
    {
        "business" => a.Alan.Source != FieldSource.ViewColumn && a.Group == FieldGroup.Normal,
        "record"   => a.Group == FieldGroup.RecordInfo,
        "system"   => a.Group == FieldGroup.Hidden,
        "view"     => a.Alan.Source == FieldSource.ViewColumn,
        _          => true,
    };

    /// <summary>
    /// A field with a code list matches only "list" among list, text and number. "date" and "bool"
    /// don't check HasCodeList, so a code-listed date field matches both "list" and "date". Any
    /// other value, including "any", matches every field.
    /// </summary>
    private static bool OfKind(FieldOption a, string kind) => kind switch
    {
        "list"   => a.HasCodeList,
        "text"   => !a.HasCodeList && a.Tip == ValueKind.Text,
        "number" => !a.HasCodeList && a.Tip == ValueKind.Number,
        "date"   => a.Tip == ValueKind.Date,
        "bool"   => a.Tip == ValueKind.Boolean,
        _        => true,
    };

    /// <summary>
    /// Names are compared using the current culture, while keys are compared ordinally; both
    /// comparisons ignore case.
    /// </summary>
    private bool Matches(FieldOption a) =>
        Search.Length == 0 ||
        a.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase) ||
        a.Key.Contains(Search, StringComparison.OrdinalIgnoreCase);

    /// <summary>Filtre gruplarının üzerindeki sayaçlar.</summary>
    private int Count(string? group, string? kind) =>
        Fields.Count(a => InGroup(a, group ?? Group) && OfKind(a, kind ?? Kind) && Matches(a));

    /// <summary>
    /// Ranks Hidden fields at 3, RecordInfo at 2 and other view columns at 1, so normal fields come
    /// first and each block is ordered by Order. For example, a Hidden field with Order 1 sorts
    /// after a Normal field with Order 9. A Hidden view column ranks 3, because the Hidden check
    /// comes first.
    /// </summary>
    private List<FieldOption> Filtered => Fields
        .Where(a => InGroup(a, Group) && OfKind(a, Kind) && Matches(a))
        .OrderBy(a => a.Group == FieldGroup.Hidden ? 3
                    : a.Group == FieldGroup.RecordInfo ? 2
                    : a.Alan.Source == FieldSource.ViewColumn ? 1 : 0)
        .ThenBy(a => a.Order)
        .ToList();

    /// <summary>
    /// A null or empty selection resets the filter to "all", so the all chip is shown as selected
    /// on the next render.
    /// </summary>
    private void GroupSelected(string group) => Group = string.IsNullOrEmpty(group) ? "all" : group;

    private void KindSelected(string kind) => Kind = string.IsNullOrEmpty(kind) ? "any" : kind;

    /// <summary>
    /// In single-select mode the result is a one-element list of the clicked field; in multi-select
    /// mode the dialog stays open.
    /// </summary>
    private void Pick(FieldOption field)
    {
        if (!MultiSelect)
        {
            Dialog.Close(DialogResult.Ok<IReadOnlyList<FieldOption>>([field]));
            return;
        }

        // Add returns false when the key is already present, so a second click removes it and
        // toggles the row off.
        if (!Picked.Add(field.Key)) Picked.Remove(field.Key);
    }

    /// <summary>
    /// The result follows Order, not click order. Picking keys with Order 5 and then 2 returns them
    /// as 2, 5.
    /// </summary>
    private void Confirm() =>
        Dialog.Close(DialogResult.Ok<IReadOnlyList<FieldOption>>(Fields.Where(a => Picked.Contains(a.Key)).OrderBy(a => a.Order).ToList()));

    /// <summary>
    /// Cancels the dialog without a result, whatever was picked.
    /// </summary>
    private void Close() => Dialog.Cancel();
}
