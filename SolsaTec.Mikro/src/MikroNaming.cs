namespace SolsaTec.Mikro;

/// Mikro'ya özgü adlandırma kuralları.
///
/// Şirket kodu ile veritabanı adı arasındaki dönüşüm; yalnızca Mikro
/// sağlayıcısıyla ilgilidir.
public static class MikroNaming
{
    public const string DatabasePrefix = "MikroDesktop_";
    public const string MasterDatabase = "MikroDesktop";

    /// <summary>
    /// Builds the name by plain concatenation: company code "AA" gives "MikroDesktop_AA";
    /// CompanyCode below reverses it, matching the prefix case-insensitively.
    /// </summary>
    public static string DatabaseName(string companyCode) => DatabasePrefix + companyCode;

    /// "MikroDesktop_AA" → "AA".
    public static string CompanyCode(string databaseName) =>
        databaseName.StartsWith(DatabasePrefix, StringComparison.OrdinalIgnoreCase)
            ? databaseName[DatabasePrefix.Length..]
            : databaseName;  // önek yoksa olduğu gibi bırak
}
