using Microsoft.AspNetCore.Identity;

namespace SolsaTec.Infrastructure;

/// <summary>Uygulama kullanıcısı; pasif kullanıcı giriş yapamaz.</summary>
public class AppUser : IdentityUser<Guid>
{
    public string DisplayName { get; set; } = "";
    public bool IsActive { get; set; }

    /// <summary>UTC; hiç giriş yapmamışsa null.</summary>
    public DateTime? LastLoginAt { get; set; }
}

/// <summary>Yetki düzeyi rolü (Admin, Manager, User).</summary>
public class AppRole : IdentityRole<Guid>
{
    public AppRole(string name) : base(name) { }
}
