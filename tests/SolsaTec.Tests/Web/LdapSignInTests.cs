using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SolsaTec.Infrastructure;

namespace SolsaTec.Tests.Web;

/// Sign-in with Auth:Mode=Ldap through the program's host against the throwaway slapd that
/// tests/ldap/start-slapd runs on 127.0.0.1:3389 (people.ldif beside it).
public class LdapSignInTests
{
    /// <summary>
    /// The port is a parameter so that a test can point at a port where no directory server
    /// listens.
    /// </summary>
    private static WebHost Host(bool autoProvision, int port = 3389) => new()
    {
        Settings =
        {
            ["Auth:Mode"] = "Ldap",
            ["Ldap:Server"] = "127.0.0.1",
            ["Ldap:Port"] = port.ToString(),
            ["Ldap:BindNameFormat"] = "uid={0},ou=people,dc=solsatec,dc=test",
            ["Ldap:AutoProvision"] = autoProvision.ToString(),
        },
    };

    private static async Task<string> SignIn(WebHost host, string user, string password)
    {
        // Redirects are not followed, so the test can read the Location header of the sign-in
        // response.
        using var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["userName"] = user, ["password"] = password, ["returnUrl"] = "/violations" }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Unescaping lets messages containing Turkish letters compare as plain text.
        return Uri.UnescapeDataString(response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task A_directory_user_signs_in_and_is_opened_with_the_user_level_a_wrong_password_is_refused()
    {
        await using var host = Host(autoProvision: true);

        Assert.Equal("/login?error=Kullanıcı adı ya da parola hatalı.", await SignIn(host, "zeynep", "yanlis"));
        // A successful sign-in redirects to the returnUrl posted with the form.
        Assert.Equal("/violations", await SignIn(host, "zeynep", "dizin-parola"));

        using var scope = host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var zeynep = await users.FindByNameAsync("zeynep");
        // The provisioned account gets only the User role and has no local password.
        Assert.Equal(["User"], await users.GetRolesAsync(zeynep!));
        Assert.False(await users.HasPasswordAsync(zeynep!));
    }

    [Fact]
    public async Task Without_auto_provision_a_directory_user_with_no_account_here_is_refused()
    {
        await using var host = Host(autoProvision: false);

        Assert.StartsWith("/login?error=Bu kullanıcının burada kaydı yok.", await SignIn(host, "mehmet", "dizin-parola2"));
        await using var db = host.Db();
        // A refused sign-in creates no user row.
        Assert.False(await db.Users.AnyAsync(u => u.UserName == "mehmet"));
    }

    [Fact]
    public async Task An_unreachable_directory_gives_its_own_message()
    {
        await using var host = Host(autoProvision: true, port: 1);

        // The message names the server and the port that was tried.
        Assert.StartsWith("/login?error=Dizin sunucusuna ulaşılamadı (127.0.0.1:1)", await SignIn(host, "zeynep", "dizin-parola"));
    }
}
