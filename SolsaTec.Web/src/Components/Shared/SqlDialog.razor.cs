/*
 * Shows a SQL text in a MudBlazor dialog with a fixed heading, the Title as a subtitle, and two
 * actions. Close cancels the dialog instance that the hosting dialog cascades. Copy sends Sql to
 * the browser clipboard through JS interop and reports success or failure with a snackbar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace SolsaTec.Web.Components.Shared;

public class SqlDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance Instance { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Defaults to empty, so an unset parameter renders an empty block and copies empty text.
    /// </summary>
    [Parameter] public string Sql { get; set; } = "";
    [Parameter] public string Title { get; set; } = "";
    private ElementReference Kutu;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(b =>
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "fs-sqlhead");
            b.OpenComponent<MudText>(4);
            b.AddComponentParameter(5, "Typo", Typo.h6);
            b.AddAttribute(6, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(7, "SQL karşılığı")));
            b.CloseComponent();
            b.AddMarkupContent(8, "\r\n            ");
            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", "fs-sqlhead-sub");
            // AddContent HTML-encodes text, so Title appears literally rather than as markup.
            b.AddContent(11, Title);
            b.CloseElement();
            b.CloseElement();
        }));
        builder.AddAttribute(12, "DialogContent", (RenderFragment)(b =>
        {
            b.OpenElement(13, "pre");
            b.AddAttribute(14, "class", "fs-sql");
            b.AddElementReferenceCapture(15, value => Kutu = value);
            // Also encoded, and the pre element keeps the SQL's line breaks and indentation.
            b.AddContent(16, Sql);
            b.CloseElement();
        }));
        builder.AddAttribute(17, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(18);
            // Cancel closes the dialog with a canceled result, so no value is returned to the
            // caller.
            b.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Instance.Cancel()));
            b.AddAttribute(20, "ChildContent", (RenderFragment)(t => t.AddContent(21, "Kapat")));
            b.CloseComponent();
            b.AddMarkupContent(22, "\r\n        ");
            b.OpenComponent<MudButton>(23);
            b.AddComponentParameter(24, "Variant", Variant.Filled);
            b.AddComponentParameter(25, "Color", Color.Primary);
            // StartIcon takes SVG inner markup as a string.
            b.AddComponentParameter(26, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>");
            // Binding the callback with this as receiver re-renders the dialog after Kopyala
            // finishes.
            b.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Kopyala));
            b.AddAttribute(28, "ChildContent", (RenderFragment)(t => t.AddContent(29, "Panoya kopyala")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Success is reported only after the JS promise resolves. Any exception, such as denied
    /// permission or a missing clipboard API, falls into the catch branch instead of surfacing.
    /// </summary>
    private async Task Kopyala()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Sql);
            Snackbar.Add("SQL panoya kopyalandı.", Severity.Success);
        }
        catch
        {
            // The warning stays visible for 4000 ms and points the user to manual selection in the
            // pre block.
            Snackbar.Add("Tarayıcı panoya erişemedi; metni seçip kopyalayabilirsiniz.",
                Severity.Warning, o => o.VisibleStateDuration = 4000);
        }
    }
}
