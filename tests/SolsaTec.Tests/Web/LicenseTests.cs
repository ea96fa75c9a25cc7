/*
 * Exercises LicenseManager over a separate SQLite app database while the licence stays locked, and
 * renders the licence page and the LicenseGate component with bUnit. Manager builds a new
 * LicenseManager on _app, using the host's LicenseClient and InstallationIdentity, so each test
 * sees only the licence rows it writes itself. The tests cover no licence row, a stored token that
 * fails verification, activation with a blank or malformed code, and what a manager and a plain
 * user each see.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Tests.Infrastructure;
using SolsaTec.Web.Components.Pages;
using SolsaTec.Web.Components.Shared;
using SolsaTec.Web.Licensing;

namespace SolsaTec.Tests.Web;

/// The licence stays locked here: no row, or a row whose token does not verify. No key is made.
public class LicenseTests(WebHost host) : IClassFixture<WebHost>, IDisposable
{
    /// <summary>
    /// Each test instance gets its own database, released in Dispose, so licence rows written by
    /// one test are invisible to the others.
    /// </summary>
    private readonly SqliteAppDb _app = new();

    public void Dispose() => _app.Dispose();

    private LicenseManager Manager() => new(_app, host.Services.GetRequiredService<LicenseClient>(),
        host.Services.GetRequiredService<InstallationIdentity>(), NullLogger<LicenseManager>.Instance);

    [Fact]
    public async Task Without_a_licence_row_the_product_is_locked_and_refuses_a_new_control()
    {
        var manager = Manager();
        var license = await manager.GetAsync();
        Assert.True(license.Locked);
        Assert.Equal(LicenseKind.None, license.Kind);

        // A company code is passed, but with no licence the answer is a refusal carrying the same
        // message that the editor page shows.
        var (allowed, problem) = await manager.CanAddControlAsync("01");
        Assert.False(allowed);
        Assert.Equal("Lisans geçerli değil; yeni kontrol tanımlanamaz.", problem);
    }

    [Fact]
    public async Task A_stored_token_that_does_not_verify_is_invalid_with_its_problem()
    {
        await using (var db = _app.CreateDbContext())
        {
            // The row is written directly, bypassing activation, so GetAsync has to verify the
            // token on its own.
            db.Licenses.Add(new InstalledLicense { Module = "RecordControls", Code = "X", Token = "a.b.c" });
            await db.SaveChangesAsync();
        }
        var license = await Manager().GetAsync();

        Assert.Equal(LicenseKind.Invalid, license.Kind);
        Assert.True(license.Locked);
        // Core holds the verification problems; the test matches only the start of the message.
        Assert.Contains(license.Core!.Problems, p => p.StartsWith("Lisans jetonu doğrulanamadı"));
    }

    [Theory]
    [InlineData("  ", "Kod boş.")]
    [InlineData("ABC-123", "Kod geçersiz ya da süresi dolmuş. Kodu kontrol edip yeniden girin.")]
    public async Task Activation_refuses_an_empty_or_malformed_code_and_stores_nothing(string code, string message)
    {
        // Both cases return false with a message and leave the Licenses table empty.
        Assert.Equal((false, message), await Manager().ActivateAsync(code));
        await using var db = _app.CreateDbContext();
        Assert.Empty(await db.Licenses.ToListAsync());
    }

    /// <summary>
    /// Each call builds its own bUnit context signed in with the given role; the caller disposes it
    /// with await using.
    /// </summary>
    private BunitContext Render(string role)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        ctx.AddAuthorization().SetAuthorized("kullanici").SetRoles(role);
        ctx.Render<MudPopoverProvider>();
        return ctx;
    }

    [Fact]
    public async Task Licence_page_tells_a_manager_there_is_no_licence_and_offers_the_code_entry()
    {
        await using var ctx = Render("Manager");
        var page = ctx.Render<LicensePage>();

        // WaitForAssertion is needed because the licence is read asynchronously after the first
        // render.
        page.WaitForAssertion(() => Assert.Contains("Lisans yok.", page.Markup));
        Assert.Contains("Lisans kodu gir", page.Markup);
        Assert.NotNull(page.Find("input"));
    }

    [Fact]
    public async Task Gate_shows_the_unavailable_notice_to_a_user_who_is_not_a_manager()
    {
        await using var ctx = Render("User");
        // The child content is a marker that must not appear while the gate is closed.
        var gate = ctx.Render<LicenseGate>(p => p.AddChildContent("<p>gizli içerik</p>"));

        gate.WaitForAssertion(() => Assert.Contains("Sistem şu anda kullanılamıyor.", gate.Markup));
        Assert.DoesNotContain("gizli içerik", gate.Markup);
    }
}
