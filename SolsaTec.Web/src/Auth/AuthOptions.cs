namespace SolsaTec.Web.Auth;

/// <summary>Giriş kaynağı (<c>Auth:Mode</c>).</summary>
public enum AuthMode { Local, Ldap }

/// <summary>LDAP ayarları (<c>Ldap</c> bölümü).</summary>
public sealed class LdapOptions
{
    public const string SectionName = "Ldap";

    /// <summary>Dizinde doğrulanan ama burada kaydı olmayan kullanıcı ilk girişte açılır.</summary>
    public bool AutoProvision { get; set; }

    public string Server { get; set; } = "localhost";

    public int Port { get; set; } = 389;

    /// <summary>Kullanıcının bağlanma adı; {0} kullanıcı adıdır, ör. <c>uid={0},ou=people,dc=firma,dc=local</c> ya da <c>{0}@firma.local</c>.</summary>
    public string BindNameFormat { get; set; } = "{0}";
}
