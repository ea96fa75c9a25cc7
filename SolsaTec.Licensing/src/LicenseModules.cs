namespace SolsaTec.Licensing;

/// <summary>
/// Ticari modüller. Token'daki <c>module</c> talebi bunlardan biri olur. Sabit adlar
/// kimliktir; Türkçe karşılığı <see cref="Describe"/>'ta.
/// </summary>
public static class LicenseModules
{
    /// <summary>Kayıt Denetimi.</summary>
    public const string RecordControls = "RecordControls";

    /// <summary>Bildirim ve E-posta.</summary>
    public const string Notifications = "Notifications";

    /// <summary>Görev ve Onay Akışları.</summary>
    public const string Tasks = "Tasks";

    /// <summary>Modülün arayüzde görünen adı ve açıklaması.</summary>
    public static (string Ad, string Aciklama) Describe(string module) => module switch
    {
        RecordControls => ("Kayıt Denetimi",
            "Kural anında engelleme, doğrulama, engellenenler günlüğü, sağlık kontrolü."),
        Notifications => ("Bildirim ve E-posta",
            "Kayıt sonrası tetiklenen bildirim; alıcı Mikro'daki kullanıcı, grup ya da dağıtım listesi."),
        Tasks => ("Görev ve Onay Akışları",
            "Yapılacak / yapıldı / gecikti seviyesinde görev takibi; kural ihlalinden görev açma."),
        _ => (module, "")
    };

    /// <summary>
    /// Lists every module identifier; a module added as a constant but left out here is skipped by
    /// anything that iterates this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [RecordControls, Notifications, Tasks];
}
