/*
 * Builds SQL Server connection strings from configured settings. MikroOptions holds the server,
 * authentication, certificate and timeout values, and MikroConnectionProvider captures them once
 * in its constructor. It then applies them to whatever database name is passed to For.
 * MasterConnectionString is simply For applied to MasterDatabase.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace SolsaTec.Infrastructure.Services;

public sealed class MikroOptions
{
    public const string SectionName = "Mikro";

    public string Server { get; set; } = "";

    public bool IntegratedSecurity { get; set; } = true;

    public string MasterDatabase { get; set; } = "MikroDesktop";

    public bool RequireMikroSession { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true;
    public int ConnectTimeoutSeconds { get; set; } = 15;
    public string? UserId { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// Yapılandırmadaki sunucu, kimlik doğrulama ve zaman aşımı ayarlarıyla
/// verilen veritabanı için bağlantı cümlesi üretir.
/// </summary>
public sealed class MikroConnectionProvider : IMikroConnectionProvider
{
    private readonly MikroOptions _options;

    public MikroConnectionProvider(IOptions<MikroOptions> options)
    {
        _options = options.Value;
    }

    public string MasterConnectionString => For(_options.MasterDatabase);

    public string For(string databaseName)
    {
        // Blank or whitespace-only names throw before any builder work, so a connection string
        // never lacks a catalog.
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException("Veritabanı adı boş olamaz.", nameof(databaseName));
        }

        var b = new SqlConnectionStringBuilder
        {
            DataSource = _options.Server,
            InitialCatalog = databaseName,
            TrustServerCertificate = _options.TrustServerCertificate,
            ConnectTimeout = _options.ConnectTimeoutSeconds,
            ApplicationName = "SolsaTec",
        };

        // With integrated security on, UserId and Password are ignored. Otherwise a null user or
        // password becomes an empty string rather than being left unset.
        if (_options.IntegratedSecurity)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = _options.UserId ?? "";
            b.Password = _options.Password ?? "";
        }

        return b.ConnectionString;
    }
}
