/*
 * Wraps its child content and enforces the current license state around it. On initialization it
 * subscribes to license-change and navigation events, then loads the license into L. Each render
 * takes one of three paths: children pass through unchanged while L is null; a notice replaces the
 * children when locked and off the license page; otherwise an optional banner appears above the
 * children. After every render, a locked license sends managers to /license, and Dispose removes
 * both event handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using SolsaTec.Licensing;
using SolsaTec.Web.Licensing;

namespace SolsaTec.Web.Components.Shared;

/// Lisans politikası uygulayıcı: bloke olunca yöneticiyi /license'a yönlendirir,
/// diğer herkese 'sistem kullanılamıyor' gösterir.
public class LicenseGate : ComponentBase, IDisposable
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LicenseManager Licenses { get; set; } = null!;

    /// <summary>
    /// Last license fetched from Licenses, and null until the first GetAsync completes.
    /// </summary>
    private ProductLicense? L;
    private bool OnLicensePage
        => new Uri(Nav.Uri).AbsolutePath.StartsWith("/license", StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Before the first load finishes, children render with no gate applied.
        if (L is null)
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        if (L.Locked && !OnLicensePage)
        {
            // Managers get an empty fragment here because OnAfterRenderAsync moves them to
            // /license. Everyone else sees the notice, and the children are not rendered.
            builder.OpenComponent<AuthorizeView>(1);
            builder.AddComponentParameter(2, "Roles", "Manager");
            builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => b => { }));
            builder.AddAttribute(4, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => b =>
                b.AddMarkupContent(5, "<div class=\"fs-page\"><div class=\"fs-empty\"><p><strong>Sistem şu anda kullanılamıyor.</strong></p>\n                    <p>Lütfen yöneticinize başvurun.</p></div></div>")));
            builder.CloseComponent();
            return;
        }

        if (Banner is not null && !OnLicensePage)
        {
            builder.OpenElement(6, "div");
            // Grace takes the "grace" style; a plain renewal warning takes "warn", matching the
            // order Banner checks them in.
            builder.AddAttribute(7, "class", "fs-lic-banner " + (L.Status is { Phase: LicensePhase.Grace } ? "grace" : "warn"));
            builder.OpenElement(8, "span");
            builder.AddContent(9, Banner);
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n            ");
            builder.OpenComponent<AuthorizeView>(11);
            builder.AddComponentParameter(12, "Roles", "Manager");
            builder.AddAttribute(13, "ChildContent", (RenderFragment<AuthenticationState>)(context => b =>
                b.AddMarkupContent(14, "<a href=\"/license\">Lisans sayfası</a>")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // On both unlocked paths, children follow the banner, if one is shown.
        builder.AddContent(15, ChildContent);
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the await means a change raised during the initial load still
        // triggers a reload.
        Licenses.Changed += OnChanged;
        // Re-rendering on navigation re-evaluates OnLicensePage, so the gate reappears on leaving
        // /license.
        Nav.LocationChanged += OnLocationChanged;
        L = await Licenses.GetAsync();
    }

    /// <summary>
    /// Runs after every render, including those caused by OnChanged, so a license that becomes
    /// locked later still redirects managers.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Yöneticiyse lisans sayfasına al; diğerleri render tarafında 'kullanılamıyor' görür.
        if (L is { Locked: true } && !OnLicensePage && await IsManagerAsync())
            Nav.NavigateTo("/license", forceLoad: false);
    }

    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// Returns false when no authentication state is cascaded.
    /// </summary>
    private async Task<bool> IsManagerAsync()
        => AuthState is not null && (await AuthState).User.IsInRole("Manager");

    /// Üst uyarı şeridi metni (null = gösterme).
    private string? Banner
    {
        get
        {
            // With DaysToTermEnd 5, the result reads "Lisans 5 gün sonra bitiyor (dd.MM.yyyy)",
            // with dates converted via ToLocalTime.
            var s = L?.Status;
            // Grace is checked first, so it wins when a renewal warning is also set.
            if (s is { Phase: LicensePhase.Grace })
                return $"Lisans dönemi bitti. Kontroller {s.HardEnd.ToLocalTime():dd.MM.yyyy} tarihinde durdurulacak — yenileme kodunu girin.";
            if (s is { RenewalWarning: true })
                return $"Lisans {s.DaysToTermEnd} gün sonra bitiyor ({s.TermEnd.ToLocalTime():dd.MM.yyyy}).";
            return null;
        }
    }

    /// <summary>
    /// Licenses raises Changed outside the renderer, so InvokeAsync moves the reload and
    /// StateHasChanged onto the component's dispatcher.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () =>
    {
        L = await Licenses.GetAsync();
        StateHasChanged();
    });
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing stops both event sources from calling into a disposed component.
    /// </summary>
    public void Dispose() { Licenses.Changed -= OnChanged; Nav.LocationChanged -= OnLocationChanged; }
}
