/*
 * Layout that renders a MudBlazor theme provider followed directly by the page Body, with no
 * surrounding navigation or other chrome.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SolsaTec.Web.Components.Layout;

public class EmptyLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudThemeProvider>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\r\n");
        builder.AddContent(2, Body);
    }
}
