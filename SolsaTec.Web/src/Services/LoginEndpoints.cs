/*
 * Maps the form-posted login and logout routes onto the Identity application cookie. Login passes
 * the credentials to IAuthenticator. On failure it redirects back to /login with the escaped error
 * text. On success it stamps LastLoginAt in UTC, saves the user, builds a principal through
 * SignInManager and signs it in. It then redirects to a return path that LocalOrDefault has
 * filtered. Logout clears the same cookie scheme and returns to /login.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using SolsaTec.Infrastructure;
using SolsaTec.Web.Auth;

namespace SolsaTec.Web.Services;

/// <summary>
/// Form POST ile giriş ve çıkış endpoint'leri; giriş başarılıysa Identity cookie'si açılır.
/// </summary>
public static class LoginEndpoints
{
    public static void MapLoginEndpoints(this WebApplication app)
    {
        app.MapPost("/login", async (
            [FromForm] string userName,
            [FromForm] string password,
            [FromForm] string returnUrl,
            IAuthenticator authenticator,
            SignInManager<AppUser> signIn,
            UserManager<AppUser> users,
            HttpContext http) =>
        {
            // Null form fields become empty strings, so the authenticator never receives null, and
            // the request's abort token cancels the check if the client disconnects.
            var result = await authenticator.AuthenticateAsync(userName ?? "", password ?? "",
                http.RequestAborted);
            // A successful result without a user is treated as a failure; a missing error text
            // falls back to the default message.
            if (!result.Success || result.User is null)
                return Results.Redirect("/login?error=" + Uri.EscapeDataString(result.Error ?? "Giriş başarısız."), permanent: false, preserveMethod: false);

            result.User.LastLoginAt = DateTime.UtcNow;
            await users.UpdateAsync(result.User);

            var principal = await signIn.CreateUserPrincipalAsync(result.User);
            await http.SignInAsync(IdentityConstants.ApplicationScheme, principal);
            return Results.Redirect(LocalOrDefault(returnUrl), permanent: false, preserveMethod: false);
        }).DisableAntiforgery();

        app.MapPost("/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync(IdentityConstants.ApplicationScheme);
            return Results.Redirect("/login", permanent: false, preserveMethod: false);
        }).DisableAntiforgery();
    }

    /// <summary>Sadece site-içi mutlak yolları kabul et; açık yönlendirmeyi önle.</summary>
    private static string LocalOrDefault(string returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl)) return "/controls";
        // Example: "/reports" passes, while "reports", "//host" and "/\host" all fall back to
        // /controls, because browsers can read the last two as links to another host.
        if (returnUrl[0] != '/' || returnUrl.StartsWith("//") || returnUrl.StartsWith("/\\")) return "/controls";
        return returnUrl;
    }

    /// <summary>Mevcut kullanıcı adı (yoksa null).</summary>
    public static string? CurrentUserName(this ClaimsPrincipal principal) => principal.Identity?.Name;
}
