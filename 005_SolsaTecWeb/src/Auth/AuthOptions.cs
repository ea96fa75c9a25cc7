namespace SolsaTec.Web.Auth;

/// <summary>Giriş kaynağı (<c>Auth:Mode</c>).</summary>
public enum AuthMode { Local, Ldap }

/// <summary>LDAP ayarları (<c>Ldap</c> bölümü).</summary>
public sealed class LdapOptions
{
    public const string SectionName = "Ldap";

    /// <summary>Dizinde doğrulanan ama burada kaydı olmayan kullanıcı ilk girişte açılır.</summary>
    public bool AutoProvision { get; set; }
}
