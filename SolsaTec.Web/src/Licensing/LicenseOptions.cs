namespace SolsaTec.Web.Licensing;

/// <summary>Lisans ayarları (<c>License</c> bölümü).</summary>
public sealed class LicenseOptions
{
    public const string SectionName = "License";

    /// <summary>Lisans kodunun alındığı site; lisans sayfası buraya bağlanır.</summary>
    public string SiteUrl { get; set; } = "";

    /// <summary>Lisans sunucusunun adresi (etkinleştirme ve kontrol).</summary>
    public string ServerUrl { get; set; } = "";
}
