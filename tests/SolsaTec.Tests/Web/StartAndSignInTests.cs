/*
 * Exercises the program's real start-up, cookie sign-in and sign-out over HTTP through one WebHost
 * shared by the whole class, whose in-memory SQLite database is seeded when the host first starts.
 * Each test makes its own client with redirects turned off, so the Location and Set-Cookie headers
 * of login, logout and challenge responses can be inspected directly. Because the host is shared,
 * a user one test creates stays in the database for the rest of the class.
 */
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SolsaTec.Infrastructure;

namespace SolsaTec.Tests.Web;

public class StartAndSignInTests(WebHost host) : IClassFixture<WebHost>
{
    /// <summary>
    /// With AllowAutoRedirect off, the 302 itself comes back, so the asserts see its Location
    /// header rather than the page it points to.
    /// </summary>
    private HttpClient Client() => host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Sends userName, password and returnUrl as a url-encoded form body.
    /// </summary>
    private static Task<HttpResponseMessage> PostLogin(HttpClient client, string user, string password, string returnUrl) =>
        client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["userName"] = user, ["password"] = password, ["returnUrl"] = returnUrl }));

    [Fact]
    public async Task Start_seeds_the_roles_and_the_admin()
    {
        // Creating and disposing a client forces the host to start, which runs the seeding before
        // the database is read directly.
        Client().Dispose();
        await using var db = host.Db();
        // Names are sorted so the comparison does not depend on the order the roles were inserted.
        Assert.Equal(["Admin", "Manager", "User"], await db.Roles.Select(r => r.Name!).OrderBy(n => n).ToListAsync());
        var admin = await db.Users.SingleAsync(u => u.UserName == "admin");
        Assert.True(admin.IsActive);
    }

    [Fact]
    public async Task Admin_signs_in_follows_a_local_return_url_only_and_signs_out()
    {
        using var client = Client();
        var ok = await PostLogin(client, "admin", "admin", "/violations");
        Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
        Assert.Equal("/violations", ok.Headers.Location!.OriginalString);
        // Assert.Single also checks that exactly one identity cookie is issued; it is kept for the
        // logout request.
        var cookie = Assert.Single(ok.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Identity.Application="));

        // A protocol-relative URL such as "//elsewhere.example" is not followed, and the login
        // falls back to /controls instead.
        var away = await PostLogin(client, "admin", "admin", "//elsewhere.example");
        Assert.Equal("/controls", away.Headers.Location!.OriginalString);

        var request = new HttpRequestMessage(HttpMethod.Post, "/logout");
        // Only the name=value part before the first ';' is sent, since the cookie attributes do
        // not belong in a request Cookie header.
        request.Headers.Add("Cookie", cookie.Split(';')[0]);
        var logout = await client.SendAsync(request);
        Assert.Equal("/login", logout.Headers.Location!.OriginalString);
        // The cleared cookie appears with an empty value directly followed by ';'.
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Identity.Application=;"));
    }

    [Fact]
    public async Task Wrong_password_and_inactive_user_come_back_to_the_login_page_with_an_error()
    {
        using (var scope = host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            // Created in its own scope so the UserManager and its context are released before the
            // HTTP requests run.
            await users.CreateAsync(new AppUser { UserName = "pasif", DisplayName = "Pasif", IsActive = false }, "pasif1");
        }
        using var client = Client();

        var wrong = await PostLogin(client, "admin", "yanlis", "/");
        Assert.StartsWith("/login?error=", wrong.Headers.Location!.OriginalString);
        // A failed sign-in must issue no cookie at all.
        Assert.False(wrong.Headers.Contains("Set-Cookie"));

        var inactive = await PostLogin(client, "pasif", "pasif1", "/");
        // The error phrase travels percent-encoded in the query, so the expected text is escaped
        // the same way before searching.
        Assert.Contains(Uri.EscapeDataString("devre dışı"), inactive.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Anonymous_request_for_a_signed_in_page_goes_to_login_with_return_url()
    {
        using var client = Client();
        var response = await client.GetAsync("/upgrade");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // EndsWith allows for an absolute redirect; the requested path /upgrade appears encoded as
        // %2Fupgrade.
        Assert.EndsWith("/login?returnUrl=%2Fupgrade", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Start_serves_the_framework_script_from_the_build_output()
    {
        using var client = Client();
        // Fetched from the built host, showing the framework's static script is served in the
        // Production environment.
        var script = await client.GetAsync("/_framework/blazor.web.js");
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        Assert.NotEmpty(await script.Content.ReadAsByteArrayAsync());
    }
}
