namespace SolsaTec.Web.Auth;

/// <summary>Uygulamanın rol adları; en yüksekten en düşüğe.</summary>
public static class AppRoles
{
    public const string Admin = "Admin";
    public const string Manager = "Manager";
    public const string User = "User";
}

/// <summary>Kullanıcıya verilebilen düzeyler; her biri bir roldür.</summary>
public static class PermissionLevels
{
    public static readonly IReadOnlyList<string> All = [AppRoles.Admin, AppRoles.Manager, AppRoles.User];
}
