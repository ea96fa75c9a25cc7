/*
 * Edits one filter condition row: a field chooser, an operator dropdown, a value input that
 * changes shape with the operator and the field type, and a remove button. Every edit writes
 * straight into the shared Row object and then raises Changed, so the parent sees the new state
 * without any copy being passed back. The component keeps no state of its own: Selected, Info and
 * Islecler are recomputed from Row and Fields each time they are read. Values are always stored as
 * text, with dates as dd.MM.yyyy and multi-values as a comma-joined list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SolsaTec.Domain.Catalog;
using MudBlazor;
using SolsaTec.Domain.Rules;
using SolsaTec.Web.Models;

namespace SolsaTec.Web.Components.Shared;

public class ConditionRowEditor : ComponentBase
{
    // Takvim Türkçe gösterilir
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// SVG inner markup handed to MudIconButton's Icon parameter for the remove button.
    /// </summary>
    private const string CloseIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12 19 6.41z\"/>";

    /// <summary>
    /// Used only by PickField to open the field picker dialog.
    /// </summary>
    [Inject] private IDialogService Dialog { get; set; } = null!;

    /// <summary>
    /// Owned by the parent and changed in place by every handler below; the parent reads the edits
    /// from this same instance.
    /// </summary>
    [Parameter, EditorRequired] public EditorRow Row { get; set; } = null!;
    /// <summary>
    /// Selected looks a field up here by Key, so if Row.FieldKey is missing from this list the row
    /// renders as if no field had been chosen.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<FieldOption> Fields { get; set; } = Array.Empty<FieldOption>();
    [Parameter] public string TableName { get; set; } = "";
    /// <summary>
    /// Passed to OperatorCatalog.For both when the dropdown is built and when a field is picked, so
    /// it controls which operators are offered.
    /// </summary>
    [Parameter] public bool IsUpdate { get; set; } = true;
    /// <summary>
    /// Bound directly to the remove button; this component never removes the row itself.
    /// </summary>
    [Parameter] public EventCallback Remove { get; set; }
    /// <summary>
    /// Raised after every edit, once Row has already been updated.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the renderer's diff can
    /// match frames between renders; loop bodies reuse the same number on each iteration, which the
    /// diff allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fs-cond");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fs-cond-field");
        // The whole field box is the click target that opens the picker.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickField));
        var secili = Selected;
        if (secili is not null)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "fs-cond-name");
            builder.AddContent(7, secili.Name);
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "fs-cond-key");
            builder.AddContent(11, secili.Key);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(12, "<span class=\"fs-cond-pick\">Alan seçin…</span>");
        }
        builder.CloseElement();

        // With no field chosen, Islecler is empty and the dropdown is disabled, so no operator can
        // be picked before a field.
        builder.OpenComponent<MudSelect<CompareOperator>>(14);
        builder.AddComponentParameter(15, "Value", Row.Operator);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<CompareOperator>(this, OperatorChanged));
        builder.AddComponentParameter(17, "Dense", true);
        builder.AddComponentParameter(18, "Margin", Margin.Dense);
        builder.AddComponentParameter(19, "Variant", Variant.Outlined);
        builder.AddComponentParameter(20, "Class", "fs-cond-op");
        builder.AddComponentParameter(21, "Disabled", Selected is null);
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var o in Islecler)
            {
                items.OpenComponent<MudSelectItem<CompareOperator>>(23);
                items.AddComponentParameter(24, "Value", o.Operator);
                items.AddComponentParameter(25, "ChildContent", (RenderFragment)(label => label.AddContent(26, o.Label)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "fs-cond-value");
        // The value area branches on Info.ValueCount: 0 shows only a hint, -1 takes a list of
        // values, and anything else shows one input plus a second one when the count is 2.
        if (Selected is null)
        {
            builder.AddMarkupContent(30, "<span class=\"fs-cond-novalue\">önce alan</span>");
        }
        else if (Info.ValueCount == 0)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "fs-cond-novalue");
            builder.AddContent(33, ValuelessHint);
            builder.CloseElement();
        }
        else if (Info.ValueCount == -1)
        {
            // A field with a code list gets a multi-select whose selection is parsed out of
            // Row.List by MultiSelect.
            if (Selected.HasCodeList)
            {
                builder.OpenComponent<MudSelect<string>>(34);
                builder.AddComponentParameter(35, "SelectedValues", MultiSelect);
                builder.AddComponentParameter(36, "SelectedValuesChanged",
                    EventCallback.Factory.Create<IEnumerable<string>>(this, MultiChanged));
                builder.AddComponentParameter(37, "MultiSelection", true);
                builder.AddComponentParameter(38, "Dense", true);
                builder.AddComponentParameter(39, "Margin", Margin.Dense);
                builder.AddComponentParameter(40, "Variant", Variant.Outlined);
                builder.AddComponentParameter(41, "Placeholder", "seçin");
                builder.AddComponentParameter(42, "MultiSelectionTextFunc",
                    new Func<List<string>, string>(s => s.Count.ToString() + " değer"));
                builder.AddComponentParameter(43, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var codeOption in Selected.CodeList)
                    {
                        items.OpenComponent<MudSelectItem<string>>(44);
                        items.AddComponentParameter(45, "Value", codeOption.Value);
                        items.AddComponentParameter(46, "ChildContent", (RenderFragment)(label => label.AddContent(47, codeOption.Name)));
                        items.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
            else
            {
                // Without a code list the user types a comma-separated list; it is bound raw to
                // Row.List.
                builder.OpenComponent<MudTextField<string>>(48);
                builder.AddComponentParameter(49, "Value", Row.List);
                builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, ListChanged));
                builder.AddComponentParameter(51, "Margin", Margin.Dense);
                builder.AddComponentParameter(52, "Variant", Variant.Outlined);
                builder.AddComponentParameter(53, "Immediate", true);
                builder.AddComponentParameter(54, "Placeholder", "virgülle ayırın");
                // Each trimmed entry is run through Error, and the box is flagged if any one
                // fails; no ErrorText is given here, so it shows no message.
                builder.AddComponentParameter(55, "Error", MultiSelect.Any(v => Error(v) != null));
                builder.CloseComponent();
            }
        }
        else
        {
            // Operators with NumericValue skip both the code-list select and the date picker and
            // fall through to the plain text box, whose Hint then asks for a character count.
            if (Selected.HasCodeList && !Info.NumericValue)
            {
                builder.OpenComponent<MudSelect<string>>(56);
                builder.AddComponentParameter(57, "Value", Row.Value1);
                builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, Value1Changed));
                builder.AddComponentParameter(59, "Dense", true);
                builder.AddComponentParameter(60, "Margin", Margin.Dense);
                builder.AddComponentParameter(61, "Variant", Variant.Outlined);
                builder.AddComponentParameter(62, "Placeholder", "seçin");
                builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var codeOption in Selected.CodeList)
                    {
                        items.OpenComponent<MudSelectItem<string>>(64);
                        items.AddComponentParameter(65, "Value", codeOption.Value);
                        items.AddComponentParameter(66, "ChildContent", (RenderFragment)(label => label.AddContent(67, codeOption.Name)));
                        items.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
            else if (Selected.Tip == ValueKind.Date && !Info.NumericValue)
            {
                builder.OpenComponent<MudDatePicker>(68);
                // Text that AsDate cannot parse shows as an empty picker, while Row.Value1 keeps
                // that text until a date is chosen.
                builder.AddComponentParameter(69, "Date", AsDate(Row.Value1));
                builder.AddComponentParameter(70, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, d => Value1Changed(AsText(d))));
                builder.AddComponentParameter(71, "Editable", true);
                builder.AddComponentParameter(72, "DateFormat", "dd.MM.yyyy");
                builder.AddComponentParameter(73, "Placeholder", "gg.aa.yyyy");
                builder.AddComponentParameter(74, "Culture", Turkish);
                builder.AddComponentParameter(75, "Margin", Margin.Dense);
                builder.AddComponentParameter(76, "Variant", Variant.Outlined);
                builder.AddComponentParameter(77, "Class", "fs-cond-date");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudTextField<string>>(78);
                builder.AddComponentParameter(79, "Value", Row.Value1);
                builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, Value1Changed));
                builder.AddComponentParameter(81, "Margin", Margin.Dense);
                builder.AddComponentParameter(82, "Variant", Variant.Outlined);
                builder.AddComponentParameter(83, "Immediate", true);
                builder.AddComponentParameter(84, "Placeholder", Hint);
                // Error is evaluated twice, once for the flag and once for the message; both calls
                // see the same Row state.
                builder.AddComponentParameter(85, "Error", Error(Row.Value1) != null);
                builder.AddComponentParameter(86, "ErrorText", Error(Row.Value1));
                builder.CloseComponent();
            }

            // The second input appears only for two-value operators. It is a date picker or a text
            // box, never a code-list select, even when the first input is one.
            if (Info.ValueCount == 2)
            {
                builder.AddMarkupContent(87, "<span class=\"fs-cond-and\">ile</span>");
                if (Selected.Tip == ValueKind.Date && !Info.NumericValue)
                {
                    builder.OpenComponent<MudDatePicker>(88);
                    builder.AddComponentParameter(89, "Date", AsDate(Row.Value2));
                    builder.AddComponentParameter(90, "DateChanged",
                        EventCallback.Factory.Create<DateTime?>(this, d => Value2Changed(AsText(d))));
                    builder.AddComponentParameter(91, "Editable", true);
                    builder.AddComponentParameter(92, "DateFormat", "dd.MM.yyyy");
                    builder.AddComponentParameter(93, "Placeholder", "gg.aa.yyyy");
                    builder.AddComponentParameter(94, "Culture", Turkish);
                    builder.AddComponentParameter(95, "Margin", Margin.Dense);
                    builder.AddComponentParameter(96, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(97, "Class", "fs-cond-date");
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudTextField<string>>(98);
                    builder.AddComponentParameter(99, "Value", Row.Value2);
                    builder.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, Value2Changed));
                    builder.AddComponentParameter(101, "Margin", Margin.Dense);
                    builder.AddComponentParameter(102, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(103, "Immediate", true);
                    builder.AddComponentParameter(104, "Placeholder", Hint);
                    builder.AddComponentParameter(105, "Error", Error(Row.Value2) != null);
                    builder.AddComponentParameter(106, "ErrorText", Error(Row.Value2));
                    builder.CloseComponent();
                }
            }
        }
        builder.CloseElement();

        builder.OpenComponent<MudIconButton>(108);
        builder.AddComponentParameter(109, "Icon", CloseIcon);
        builder.AddComponentParameter(110, "Size", Size.Small);
        builder.AddComponentParameter(111, "Class", "fs-cond-remove");
        // Re-wraps the parent's Remove callback so the icon button's click invokes it.
        builder.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
        builder.AddComponentParameter(113, "title", "Koşulu kaldır");
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// First field whose Key matches; null when FieldKey is null or not in Fields.
    /// </summary>
    private FieldOption? Selected => Fields.FirstOrDefault(a => a.Key == Row.FieldKey);

    /// <summary>
    /// Operators offered for the chosen field; they depend on the field and on IsUpdate.
    /// </summary>
    private IReadOnlyList<OperatorInfo> Islecler => Selected is null
        ? Array.Empty<OperatorInfo>()
        : OperatorCatalog.For(Selected.Alan, IsUpdate);

    /// <summary>
    /// Metadata of the current operator, read fresh from Row.Operator, so it changes as soon as
    /// Row.Operator is assigned.
    /// </summary>
    private OperatorInfo Info => OperatorCatalog.Describe(Row.Operator);

    /// <summary>
    /// Text shown in place of an input when the operator takes no value; two operators get their
    /// own wording.
    /// </summary>
    private string ValuelessHint => Row.Operator switch
    {
        CompareOperator.Untouched => "eklemede boş, güncellemede değişmemiş",
        CompareOperator.Touched => "eklemede dolu, güncellemede değişmiş",
        _ => "değer gerekmez",
    };

    /// <summary>Çok seçimdeki değerler "1, 3, 5" biçiminde saklanır; editör onu listeye çevirip her seçimde
    /// geri birleştirir.</summary>
    private IReadOnlyCollection<string> MultiSelect
        => (Row.List ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Opens the picker in single-choice mode and applies the first returned field. When the dialog
    /// is cancelled or returns nothing, Row is left untouched and Changed is not raised.
    /// </summary>
    private async Task PickField()
    {
        var parameters = new DialogParameters<FieldPickerDialog>
        {
            { x => x.Fields, Fields },
            { x => x.TableName, TableName },
            { x => x.MultiSelect, false },   // tek alan
        };
        // An empty title is passed; the dialog opens wide.
        var reference = await Dialog.ShowAsync<FieldPickerDialog>("", parameters, new DialogOptions
        {
            MaxWidth = MaxWidth.Large, FullWidth = true,
        });
        var result = await reference.Result;
        if (result is null || result.Canceled || result.Data is not IReadOnlyList<FieldOption> secilenler
            || secilenler.Count == 0)
        {
            return;
        }

        // The dialog returns a list even in single mode, so only its first item is used.
        var alan = secilenler[0];
        Row.FieldKey = alan.Key;
        // Old values are cleared because they were entered for the previous field and its type.
        Row.Value1 = Row.Value2 = Row.List = null;

        // Yeni alanda bulunmayan işleç, alanın ilk işlecine çekilir.
        var uygun = OperatorCatalog.For(alan.Alan, IsUpdate);
        if (!uygun.Any(o => o.Operator == Row.Operator))
        {
            // Example: if the row held an operator the new field does not offer, it becomes the
            // first operator in the new field's list; an operator the field does offer is kept.
            Row.Operator = uygun[0].Operator;
        }

        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Sets the operator and clears the old values only when the number of values it expects
    /// changes.
    /// </summary>
    private async Task OperatorChanged(CompareOperator islec)
    {
        // Read before Row.Operator is assigned, because Info derives from Row.Operator and would
        // otherwise already describe the new operator.
        var eskiSayi = Info.ValueCount;
        Row.Operator = islec;

        // Değer sayısı değişen işleçte eski değerler temizlenir.
        if (OperatorCatalog.Describe(islec).ValueCount != eskiSayi)
        {
            // Example: moving from a two-value operator to a one-value one clears Value1, Value2
            // and List, while moving between two one-value operators keeps Value1.
            Row.Value1 = Row.Value2 = Row.List = null;
        }

        await Changed.InvokeAsync();
    }

    // Tarih alanında kutu bir takvim olur; değerler gg.aa.yyyy metni olarak saklanır.
    private static DateTime? AsDate(string? text)
        => !string.IsNullOrWhiteSpace(text) && FieldValueParser.Parse(text, ValueKind.Date, false) is { Ok: true, Value: DateTime d }
            ? d
            : null;

    /// <summary>
    /// Writes the same dd.MM.yyyy shape that AsDate reads back. In a custom format string the dots
    /// are literal characters, not the culture's date separator.
    /// </summary>
    private static string? AsText(DateTime? date)
        => date?.ToString("dd.MM.yyyy");

    /// <summary>
    /// The handlers store raw text with no validation; Error only affects how the inputs are
    /// displayed.
    /// </summary>
    private async Task Value1Changed(string? v) { Row.Value1 = v; await Changed.InvokeAsync(); }
    private async Task Value2Changed(string? v) { Row.Value2 = v; await Changed.InvokeAsync(); }
    private async Task ListChanged(string? v) { Row.List = v; await Changed.InvokeAsync(); }
    /// <summary>
    /// Joins with ", ", the form MultiSelect splits and trims, e.g. {"1","3"} becomes "1, 3".
    /// </summary>
    private async Task MultiChanged(IEnumerable<string> secilenler)
    {
        Row.List = string.Join(", ", secilenler);
        await Changed.InvokeAsync();
    }

    /// <summary>Yazı kutusunun ipucu — işleç sayısal değer bekliyorsa karakter sayısı, değilse alanın tipine
    /// göre beklenen biçim.</summary>
    private string Hint
    {
        get
        {
            // Operators with NumericValue compare a character count, whatever the field's type.
            if (Info.NumericValue)
            {
                return "karakter";
            }

            return Selected?.Tip switch
            {
                ValueKind.Number => Selected.Alan.IsInteger ? "tam sayı" : "1500,23",
                ValueKind.Date => "gg.aa.yyyy",
                ValueKind.Boolean => "Evet / Hayır",
                ValueKind.Guid => "00000000-0000-0000-0000-000000000000",
                _ => "değer",
            };
        }
    }

    /// <summary>Yazı kutusunun hatası — metin girilmişse parçalayıcının hata iletisi; alan seçilmemişse,
    /// değer gerekmiyorsa ya da metin boşsa hata yoktur.</summary>
    private string? Error(string? text)
    {
        // Returns a parser message or null; null means "no error" and turns off the red state of
        // the box.
        if (Selected is null || Info.ValueCount == 0)
        {
            return null;
        }

        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The NumericValue flag is passed through, so a character-count operator is checked as a
        // number even on a text or date field.
        var parsed = FieldValueParser.Parse(text, Selected.Alan, Info.NumericValue);
        return parsed.Ok ? null : parsed.Error;
    }
}
