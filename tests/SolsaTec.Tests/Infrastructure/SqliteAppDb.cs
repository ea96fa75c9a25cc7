/*
 * Hands out AppDbContext instances that all share one open in-memory SQLite connection. The schema
 * created in the constructor therefore stays visible to every context until Dispose closes that
 * connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure;

namespace SolsaTec.Tests.Infrastructure;

/// SQL Server'ın testteki yerine: bellekte SQLite, bağlantı açık kaldıkça şema yaşar.
public sealed class SqliteAppDb : IDbContextFactory<AppDbContext>, IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly DbContextOptions<AppDbContext> _options;

    public SqliteAppDb()
    {
        _connection.Open();
        _options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_connection).Options;
        using var db = CreateDbContext();
        db.Database.EnsureCreated();
    }

    public AppDbContext CreateDbContext() => new(_options);

    public void Dispose() => _connection.Dispose();
}
