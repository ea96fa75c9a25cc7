/*
 * Provides the admin operations on Identity users: listing each user with one effective level,
 * creating, updating profile and level, setting a local password, and deleting. Every mutating
 * method returns a Turkish error message or null on success, so callers only check for null. The
 * user manager handles writes, while short-lived contexts from the factory serve read-only
 * queries. Local versus LDAP mode is read from configuration and changes whether passwords are
 * required or stored. Demoting, deactivating or deleting an admin first counts admin-role
 * assignments, so the last admin cannot be lost.
 */
using System.Linq;
using SolsaTec.Infrastructure;
using SolsaTec.Web.Auth;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace SolsaTec.Web.Services;

public sealed class UserAdminService(
    UserManager<AppUser> users,
    IDbContextFactory<AppDbContext> dbFactory,
    IConfiguration config,
    IOptions<LdapOptions> ldap)
{
    /// <summary>
    /// Reads "Auth:Mode" on every access and falls back to Local when the key is missing.
    /// </summary>
    public bool LdapMode => config.GetValue("Auth:Mode", AuthMode.Local) == AuthMode.Ldap;
    /// <summary>
    /// Auto-provisioning counts only in LDAP mode; the option is ignored in Local mode.
    /// </summary>
    public bool AutoProvision => LdapMode && ldap.Value.AutoProvision;

    public async Task<IReadOnlyList<UserRow>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // All user-role pairs are loaded in one query and matched to users in memory, instead of
        // one roles query per user.
        var duzeyler = await db.UserRoles
            .Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, RoleName = r.Name })
            .ToListAsync(ct);
        var rows = await db.Users.OrderBy(u => u.UserName)
            .Select(u => new { u.Id, u.UserName, u.DisplayName, u.Email, u.IsActive, u.LastLoginAt })
            .ToListAsync(ct);
        // A null user name is shown as "". Example: a user with roles User and Manager is listed
        // as Manager, and a user with no roles is listed as User.
        return [.. rows.Select(u => new UserRow(
            u.Id, u.UserName ?? "", u.DisplayName, u.Email, EnYuksek(duzeyler.Where(d => d.UserId == u.Id).Select(d => d.RoleName!)),
            u.IsActive, u.LastLoginAt))];
    }

    /// <summary>
    /// Her kullanıcının tek efektif düzeyi: atanmış roller arasından en yüksek olanı.
    /// Sıra: Admin &gt; Manager &gt; User. (Özel rollerde + kalmış eski atamalarda da tutarlı davranış.)
    /// </summary>
    private static string EnYuksek(IEnumerable<string> roller)
    {
        // Ordinal matching means a role name differing only in case is not recognised and falls
        // through to User.
        var kume = roller.ToHashSet(StringComparer.Ordinal);
        if (kume.Contains(AppRoles.Admin)) return AppRoles.Admin;
        if (kume.Contains(AppRoles.Manager)) return AppRoles.Manager;
        return AppRoles.User;
    }

    public Task<AppUser?> FindAsync(Guid id) => users.FindByIdAsync(id.ToString());

    /// <summary>Sonuç: hata mesajı ya da başarıda null.</summary>
    public async Task<string?> CreateAsync(string userName, string displayName, string? email, string level,
        bool isActive, string? password)
    {
        // A null user name becomes empty, so it fails the required check instead of throwing.
        userName = (userName ?? "").Trim();
        if (userName.Length == 0) return "Kullanıcı adı zorunlu.";
        // In LDAP mode the account is created without a local password, so none is required.
        if (!LdapMode && string.IsNullOrEmpty(password)) return "Parola zorunlu.";

        if (await users.FindByNameAsync(userName) is not null)
            return $"'{userName}' kullanıcı adı zaten var.";

        var user = new AppUser
        {
            UserName = userName,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? userName : displayName.Trim(),
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            IsActive = isActive
        };

        IdentityResult result = LdapMode
            ? await users.CreateAsync(user)                       // yerelde parola yok
            : await users.CreateAsync(user, password!);

        if (!result.Succeeded) return Summary(result);
        // Admins also get Manager, which is the same pair UpdateAsync targets for the Admin level.
        await users.AddToRoleAsync(user, level);
        if (level == AppRoles.Admin)
            await users.AddToRoleAsync(user, AppRoles.Manager);
        return null;
    }

    /// <summary>Profil + düzey güncellemesi. (Parola ayrı.) Gereksiz rolleri temizler.</summary>
    public async Task<string?> UpdateAsync(Guid id, string displayName, string? email, string level, bool isActive)
    {
        var user = await users.FindByIdAsync(id.ToString());
        if (user is null) return "Kullanıcı bulunamadı.";

        var existing = await users.GetRolesAsync(user);
        // Roles are read before any change. The admin count still includes this user, so a count
        // of 1 or less means nobody else holds Admin.
        var wasAdmin = existing.Contains(AppRoles.Admin);

        // Sistemdeki son yöneticiyi düşürme/devre dışı bırakma.
        if (wasAdmin && (level != AppRoles.Admin || !isActive)
            && await YoneticiSayisiAsync() <= 1)
            return "Sistemdeki tek yönetici bu kullanıcı; düzeyi düşürülemez ve pasife alınamaz.";

        // A blank display name reverts to the user name, or "" if that is null.
        user.DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : user.UserName ?? "";
        user.Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        user.IsActive = isActive;
        var result = await users.UpdateAsync(user);
        if (!result.Succeeded) return Summary(result);

        // Eski sürümlerin User+Manager çift atamasını, tek efektif rol modeline getir.
        string[] hedef = level == AppRoles.Admin ? [AppRoles.Admin, AppRoles.Manager] : [level];
        // The role diff runs against the target set. Example: existing {User, Manager} with level
        // Manager removes User and adds nothing, while existing {User} with level Admin removes
        // User and adds Admin and Manager.
        var kaldir = existing.Except(hedef, StringComparer.Ordinal).ToList();
        if (kaldir.Count > 0) await users.RemoveFromRolesAsync(user, kaldir);
        var ekle = hedef.Except(existing, StringComparer.Ordinal).ToList();
        if (ekle.Count > 0) await users.AddToRolesAsync(user, ekle);
        return null;
    }

    public async Task<string?> SetPasswordAsync(Guid id, string password)
    {
        if (LdapMode) return "LDAP modunda parola burada tutulmuyor.";
        if (string.IsNullOrEmpty(password)) return "Parola boş olamaz.";
        var user = await users.FindByIdAsync(id.ToString());
        if (user is null) return "Kullanıcı bulunamadı.";
        // A reset token lets an admin set a password without the old one; the password validators
        // still run, and their errors pass through Summary.
        var token = await users.GeneratePasswordResetTokenAsync(user);
        var result = await users.ResetPasswordAsync(user, token, password);
        return result.Succeeded ? null : Summary(result);
    }

    public async Task<string?> DeleteAsync(Guid id)
    {
        var user = await users.FindByIdAsync(id.ToString());
        // A missing user counts as success, so repeating a delete is harmless.
        if (user is null) return null;                                 // zaten yok
        if (await users.IsInRoleAsync(user, AppRoles.Admin) && await YoneticiSayisiAsync() <= 1)
            return "Sistemdeki tek yönetici silinemez.";
        var result = await users.DeleteAsync(user);
        return result.Succeeded ? null : Summary(result);
    }

    private async Task<int> YoneticiSayisiAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var adminRol = await db.Roles.Where(r => r.Name == AppRoles.Admin).Select(r => r.Id).FirstOrDefaultAsync();
        // Counts users holding the Admin role, since each user-role pair is one row.
        return await db.UserRoles.CountAsync(ur => ur.RoleId == adminRol);
    }

    /// <summary>
    /// Joins all errors into one line, e.g. "Parola çok kısa. · Parola en az bir rakam içermeli."
    /// </summary>
    private static string Summary(IdentityResult result)
        => string.Join(" · ", result.Errors.Select(e => ToTurkishMessage(e)));

    // Identity'nin varsayılan standart parola hataları İngilizce ("must contain at least one
    // non-alphanumeric..." gibi) dönüyordu — hatırlatma "Parola en az bir simge içermeli"
    // ayarıyla ters düşüyordu. Yaygın kodları Türkçeleştiriyoruz; tanınmayanı olduğu gibi
    // gösteriyoruz (çökmeden).
    private static string ToTurkishMessage(IdentityError error) => error.Code switch
    {
        "PasswordTooShort" => "Parola çok kısa.",
        "PasswordRequiresDigit" => "Parola en az bir rakam içermeli.",
        "PasswordRequiresUpper" => "Parola en az bir büyük harf içermeli.",
        "PasswordRequiresLower" => "Parola en az bir küçük harf içermeli.",
        "PasswordRequiresNonAlphanumeric" => "Parola en az bir simge içermeli.",
        "DuplicateUserName" => "Bu kullanıcı adı zaten kullanılıyor.",
        "InvalidUserName" => "Kullanıcı adında geçersiz karakter var.",
        _ => error.Description
    };
}
