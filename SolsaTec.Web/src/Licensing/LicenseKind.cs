namespace SolsaTec.Web.Licensing;

/// <summary>Bir modülün kayıtlı lisansının türü.</summary>
public enum LicenseKind
{
    /// <summary>Kayıt yok.</summary>
    None,
    /// <summary>Jeton doğrulandı.</summary>
    Valid,
    /// <summary>Jeton doğrulanamadı.</summary>
    Invalid,
    /// <summary>Jeton geçerli ama bu sunucuya bağı düşürüldü.</summary>
    Dropped,
}
