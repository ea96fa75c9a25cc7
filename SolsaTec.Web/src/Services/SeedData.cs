using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SolsaTec.Infrastructure;
using SolsaTec.Web.Auth;

namespace SolsaTec.Web.Services;

/// <summary>
/// İlk çalıştırmada rolleri ve yönetici hesabını oluşturur.
/// <para>
/// Parola hash'i <c>Identity:InitialAdmin:PasswordHash</c> ayarından okunur; yoksa LDAP modunda
/// hesap parolasız, aksi halde varsayılan parolayla açılır.
/// </para>
/// </summary>
public static class SeedData
{
    /// <summary>Varsayılan yönetici adı; hash verilmemişse parola olarak da kullanılır.</summary>
    private const string DefaultAdminName = "admin";

    /// <summary>
    /// Idempotent: existing roles are kept and an existing admin account stops the method early.
    /// </summary>
    public static async Task EnsureAsync(IServiceProvider services)
    {
        // Roller — PermissionLevels.All'daki her seviye için.
        var roles = services.GetRequiredService<RoleManager<AppRole>>();
        // Creates only the missing roles, so adding a level to PermissionLevels.All takes effect
        // on the next start.
        foreach (var level in PermissionLevels.All)
            if (!await roles.RoleExistsAsync(level))
                await roles.CreateAsync(new AppRole(level));

        var config = services.GetRequiredService<IConfiguration>();
        var logger = services.GetRequiredService<ILogger<AppDbContext>>();
        var users = services.GetRequiredService<UserManager<AppUser>>();

        // Yönetici hesabı zaten varsa dokunulmaz.
        var adminName = DefaultAdminName;
        var hash = config["Identity:InitialAdmin:PasswordHash"];
        // If the admin exists nothing is changed, including its password, even when the configured
        // hash differs.
        if (await users.FindByNameAsync(adminName) is not null) return;

        var admin = new AppUser { UserName = adminName, DisplayName = "Yönetici", IsActive = true };

        IdentityResult create;
        if (!string.IsNullOrEmpty(hash))
        {
            // The configured hash is stored as-is, so it must already be in Identity's hash
            // format.
            admin.PasswordHash = hash; // hash verilmiş: doğrudan yazılır
            create = await users.CreateAsync(admin);
        }
        else
        {
            // Hash verilmemiş: LDAP modunda parolasız, değilse varsayılan parolayla.
            var useLdap = string.Equals(config["Auth:Mode"], "Ldap", StringComparison.OrdinalIgnoreCase);
            // In LDAP mode the account is created without a local password.
            create = useLdap ? await users.CreateAsync(admin) : await users.CreateAsync(admin, DefaultAdminName);
            if (!useLdap) logger.LogWarning("Yönetici hesabı VARSAYILAN parolayla açıldı ({Kullanici}/{Parola}). " +
                                            "Yapılandırmada {Anahtar} yok — kurulumdan geçmemiş bir ortam. Üretimde bu duruma düşülmemeli.",
                                            adminName, DefaultAdminName, "Identity:InitialAdmin:PasswordHash");
        }

        // A failed creation stops startup with Identity's error descriptions joined by commas.
        if (!create.Succeeded)
            throw new InvalidOperationException("Yönetici hesabı oluşturulamadı: " +
                string.Join(", ", create.Errors.Select(e => e.Description)));

        // Roles are assigned only after creation, so both "Admin" and "Manager" must be among the
        // roles made above.
        await users.AddToRolesAsync(admin, [AppRoles.Admin, AppRoles.Manager]);
        logger.LogInformation("Yönetici hesabı oluşturuldu: {Kullanici}", adminName);
    }
}
