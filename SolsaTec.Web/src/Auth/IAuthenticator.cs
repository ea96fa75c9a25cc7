using SolsaTec.Infrastructure;

namespace SolsaTec.Web.Auth;

/// <summary>Giriş denemesinin sonucu; başarıda <see cref="User"/>, aksi halde <see cref="Error"/> dolu.</summary>
public sealed record AuthResult(bool Success, AppUser? User, string? Error)
{
    public static AuthResult Ok(AppUser user) => new(true, user, null);
    public static AuthResult Fail(string error) => new(false, null, error);
}

/// <summary>Kullanıcı adı ve parolayı doğrular.</summary>
public interface IAuthenticator
{
    Task<AuthResult> AuthenticateAsync(string userName, string password, CancellationToken ct = default);
}
