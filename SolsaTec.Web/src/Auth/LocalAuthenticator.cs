using Microsoft.AspNetCore.Identity;
using SolsaTec.Infrastructure;

namespace SolsaTec.Web.Auth;

/// <summary>
/// Parolayı uygulama veritabanındaki Identity kaydına karşı doğrular; hatalı denemeler
/// Identity'nin kilitleme ayarına sayılır.
/// </summary>
public sealed class LocalAuthenticator(IHttpContextAccessor http, ILogger<LocalAuthenticator> log) : IAuthenticator
{
    internal const string WrongCredentials = "Kullanıcı adı ya da parola hatalı.";

    public async Task<AuthResult> AuthenticateAsync(string userName, string password, CancellationToken ct = default)
    {
        // Singleton; Identity's managers are scoped, so they come from the sign-in request, whose
        // context then also tracks the user that the caller updates.
        var services = http.HttpContext!.RequestServices;
        var users = services.GetRequiredService<UserManager<AppUser>>();
        var signIn = services.GetRequiredService<SignInManager<AppUser>>();
        try
        {
            var user = await users.FindByNameAsync(userName.Trim());
            if (user is null) return AuthResult.Fail(WrongCredentials);
            if (!user.IsActive) return AuthResult.Fail("Hesap devre dışı. Sistem yöneticinize başvurun.");

            var check = await signIn.CheckPasswordSignInAsync(user, password, lockoutOnFailure: true);
            if (check.Succeeded) return AuthResult.Ok(user);
            return AuthResult.Fail(check.IsLockedOut
                ? "Çok sayıda hatalı deneme; hesap bir süre kilitlendi."
                : WrongCredentials);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "Giriş sırasında kullanıcı kaydına ulaşılamadı");
            return AuthResult.Fail("Kullanıcı veritabanına ulaşılamadı: " + ex.Message);
        }
    }
}
