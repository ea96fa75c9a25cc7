/*
 * Tests user creation, listing, role changes and the protections around the last admin through
 * UserAdminService, then drives the Users page with bUnit against the same host. Each test builds
 * its own WebHost rather than sharing a fixture, so users created by one test never reach another
 * and every test begins with only the seeded admin. One DI scope, opened in InitializeAsync and
 * closed before the host is disposed, supplies both the service and the UserManager the assertions
 * use. The page tests take unregistered services from the host and give each page scope its own
 * scope of the host's container.
 */
using Bunit;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using SolsaTec.Infrastructure;
using SolsaTec.Web.Auth;
using SolsaTec.Web.Services;
using UsersPage = SolsaTec.Web.Components.Pages.Users;

namespace SolsaTec.Tests.Web;

/// UserAdminService over Identity on SQLite, in the program's own host; each test gets a fresh
/// host, whose start seeds the roles and the one admin.
public class UserAdminTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance per test, so this field gives every test a fresh host and
    /// database.
    /// </summary>
    private readonly WebHost _host = new();
    /// <summary>
    /// Assigned in InitializeAsync; Service and Users both resolve from it, so they share one scope
    /// and its DbContext.
    /// </summary>
    private IServiceScope _scope = null!;

    public Task InitializeAsync()
    {
        _scope = _host.Services.CreateScope();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The scope is disposed first because its services come from the host's container.
        _scope.Dispose();
        await _host.DisposeAsync();
    }

    private UserAdminService Service => _scope.ServiceProvider.GetRequiredService<UserAdminService>();
    private UserManager<AppUser> Users => _scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();

    /// <summary>
    /// The ! assumes the user exists; an unknown name would throw here.
    /// </summary>
    private async Task<Guid> IdOf(string userName) => (await Users.FindByNameAsync(userName))!.Id;

    [Fact]
    public async Task Create_then_list_shows_the_user_with_its_level()
    {
        // The name is passed with surrounding spaces and listed as "ayse", so creation trims it; a
        // null result means success.
        Assert.Null(await Service.CreateAsync(" ayse ", "Ayşe", "ayse@example.com", AppRoles.Manager, true, "gizli"));

        var row = Assert.Single(await Service.ListAsync(), r => r.UserName == "ayse");
        Assert.Equal(("Ayşe", "ayse@example.com", AppRoles.Manager, true), (row.DisplayName, row.Email, row.Level, row.IsActive));
        Assert.Equal(AppRoles.Admin, Assert.Single(await Service.ListAsync(), r => r.UserName == "admin").Level);
    }

    [Theory]
    [InlineData("admin", "gizli", "'admin' kullanıcı adı zaten var.")]
    [InlineData("yeni", null, "Parola zorunlu.")]
    public async Task Create_refuses_a_duplicate_name_and_a_missing_password(string userName, string? password, string error)
    {
        // Refusals come back as message strings rather than exceptions; the single remaining row
        // shows nothing was added beside the seeded admin.
        Assert.Equal(error, await Service.CreateAsync(userName, "", null, AppRoles.User, true, password));
        Assert.Single(await Service.ListAsync());
    }

    [Fact]
    public async Task Update_from_admin_to_manager_reconciles_the_roles()
    {
        Assert.Null(await Service.CreateAsync("ayse", "Ayşe", null, AppRoles.Admin, true, "gizli"));
        var id = await IdOf("ayse");
        // An Admin-level user holds both the Admin and Manager roles; they are ordered so the
        // comparison is stable.
        Assert.Equal([AppRoles.Admin, AppRoles.Manager], (await Users.GetRolesAsync((await Users.FindByIdAsync(id.ToString()))!)).Order());

        Assert.Null(await Service.UpdateAsync(id, "Ayşe", null, AppRoles.Manager, true));

        await using var db = _host.Db();
        // Reads the user-role join table through a separate context, so it sees what was saved
        // rather than what the scope's UserManager holds.
        var roles = await db.UserRoles.Where(ur => ur.UserId == id)
            .Join(db.Roles, ur => ur.RoleId, r => r.Id, (_, r) => r.Name).ToListAsync();
        Assert.Equal([AppRoles.Manager], roles);
        Assert.Equal(AppRoles.Manager, Assert.Single(await Service.ListAsync(), r => r.Id == id).Level);
    }

    [Fact]
    public async Task The_last_admin_can_be_neither_demoted_deactivated_nor_deleted()
    {
        var id = await IdOf("admin");
        const string keep = "Sistemdeki tek yönetici bu kullanıcı; düzeyi düşürülemez ve pasife alınamaz.";

        // Lowering the level (Manager, active) and deactivating (Admin, inactive) the only admin
        // both return the same message.
        Assert.Equal(keep, await Service.UpdateAsync(id, "Yönetici", null, AppRoles.Manager, true));
        Assert.Equal(keep, await Service.UpdateAsync(id, "Yönetici", null, AppRoles.Admin, false));
        Assert.Equal("Sistemdeki tek yönetici silinemez.", await Service.DeleteAsync(id));

        // After all three refusals the admin is still the only user, still at Admin level and
        // active.
        var row = Assert.Single(await Service.ListAsync());
        Assert.Equal((AppRoles.Admin, true), (row.Level, row.IsActive));
    }

    private BunitContext PageContext()
    {
        var ctx = new BunitContext();
        // Loose mode lets the components' JS calls succeed without each one being set up.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        // Any service the test context does not register is resolved from the program's host.
        ctx.Services.AddFallbackServiceProvider(_host.Services);
        // Each scope the page opens gets its UserAdminService from a scope of the program's container.
        ctx.Services.AddScoped(_ => _host.Services.CreateScope())
            .AddScoped(sp => sp.GetRequiredService<IServiceScope>().ServiceProvider.GetRequiredService<UserAdminService>());
        ctx.Render<MudPopoverProvider>(); // the form's MudSelect needs it
        return ctx;
    }

    [Fact]
    public async Task Page_lists_a_created_user_and_shows_a_refusal()
    {
        Assert.Null(await Service.CreateAsync("ayse", "Ayşe Yılmaz", null, AppRoles.User, true, "gizli"));
        await using var ctx = PageContext();

        // The list loads asynchronously, so WaitForAssertion retries until the created user
        // appears.
        var page = ctx.Render<UsersPage>();
        page.WaitForAssertion(() => Assert.Contains("Ayşe Yılmaz", page.Markup));

        // admin is listed before ayse; open it and delete it.
        page.FindAll("button").First(b => b.TextContent == "Düzenle").Click();
        // The Sil button exists only once the edit form is open; the refusal is shown in the
        // element with the fs-note and bad classes.
        page.FindAll("button").Single(b => b.TextContent == "Sil").Click();
        page.WaitForAssertion(() => Assert.Contains("Sistemdeki tek yönetici silinemez.", page.Find(".fs-note.bad").TextContent));
    }

    [Fact]
    public async Task Page_updates_a_user_who_signed_in_after_the_page_last_saved_them()
    {
        Assert.Null(await Service.CreateAsync("ayse", "Ayşe Yılmaz", null, AppRoles.User, true, "gizli"));
        await using var ctx = PageContext();
        var page = ctx.Render<UsersPage>();
        page.WaitForAssertion(() => Assert.Contains("Ayşe Yılmaz", page.Markup));
        // Opens the edit form of the last row, which is ayse, saves it unchanged and expects the
        // success note.
        async Task SaveAyse()
        {
            await page.FindAll("button").Last(b => b.TextContent == "Düzenle").ClickAsync(new());
            await page.FindAll("button").Single(b => b.TextContent == "Kaydet").ClickAsync(new());
            Assert.Equal("Kullanıcı güncellendi.", page.Find(".fs-note").TextContent);
        }
        await SaveAyse();

        // A real sign-in by ayse through the same host and database happens between the two saves,
        // so the second save must still succeed after that sign-in.
        using var client = _host.CreateClient(new() { AllowAutoRedirect = false });
        var login = await client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["userName"] = "ayse", ["password"] = "gizli", ["returnUrl"] = "/" }));
        Assert.Equal("/", login.Headers.Location!.OriginalString);

        await SaveAyse();
    }
}
