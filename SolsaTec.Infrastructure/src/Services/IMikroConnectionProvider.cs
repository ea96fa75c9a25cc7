namespace SolsaTec.Infrastructure.Services;

/// <summary>
/// MikroDB'ye bağlantı dizesi üretir.
/// </summary>
public interface IMikroConnectionProvider
{
    /// <summary>
    /// Returns a connection string for the named database.
    /// </summary>
    string For(string databaseName);
}
