using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using SolsaTec.Infrastructure;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Auth;

/// <summary>
/// Parolayı dizinde, kullanıcının kendi adıyla bağlanarak doğrular; yerel kayıt hesabın etkinliği ve
/// düzeyi içindir. Dizinde doğrulanıp burada kaydı olmayan kullanıcı, <c>Ldap:AutoProvision</c>
/// açıksa User düzeyiyle açılır, değilse giremez.
/// </summary>
public sealed class LdapAuthenticator(IHttpContextAccessor http, IOptions<LdapOptions> options, ILogger<LdapAuthenticator> log) : IAuthenticator
{
    public async Task<AuthResult> AuthenticateAsync(string userName, string password, CancellationToken ct = default)
    {
        userName = userName.Trim();
        // A name with an empty password is an unauthenticated bind, which some directories accept.
        if (userName.Length == 0 || password.Length == 0) return AuthResult.Fail(LocalAuthenticator.WrongCredentials);

        var ldap = options.Value;
        try
        {
            using var connection = new LdapConnection(new LdapDirectoryIdentifier(ldap.Server, ldap.Port)) { AuthType = AuthType.Basic };
            connection.SessionOptions.ProtocolVersion = 3;
            await Task.Run(() => connection.Bind(new NetworkCredential(string.Format(ldap.BindNameFormat, userName), password)), ct);
        }
        catch (LdapException ex) when (ex.ErrorCode == 49) // invalidCredentials
        {
            return AuthResult.Fail(LocalAuthenticator.WrongCredentials);
        }
        catch (LdapException ex)
        {
            log.LogError(ex, "Dizin sunucusuna ulaşılamadı ({Sunucu}:{Port})", ldap.Server, ldap.Port);
            return AuthResult.Fail($"Dizin sunucusuna ulaşılamadı ({ldap.Server}:{ldap.Port}): {ex.Message}");
        }

        // Singleton; Identity's managers are scoped, so they come from the sign-in request.
        var services = http.HttpContext!.RequestServices;
        var users = services.GetRequiredService<UserManager<AppUser>>();
        try
        {
            var user = await users.FindByNameAsync(userName);
            if (user is null)
            {
                var admin = services.GetRequiredService<UserAdminService>();
                if (!admin.AutoProvision) return AuthResult.Fail("Bu kullanıcının burada kaydı yok. Sistem yöneticinize başvurun.");
                if (await admin.CreateAsync(userName, "", null, AppRoles.User, true, null) is { } error) return AuthResult.Fail(error);
                user = (await users.FindByNameAsync(userName))!;
            }
            if (!user.IsActive) return AuthResult.Fail("Hesap devre dışı. Sistem yöneticinize başvurun.");
            return AuthResult.Ok(user);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "Giriş sırasında kullanıcı kaydına ulaşılamadı");
            return AuthResult.Fail("Kullanıcı veritabanına ulaşılamadı: " + ex.Message);
        }
    }
}
