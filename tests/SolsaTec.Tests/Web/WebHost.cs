using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using SolsaTec.Infrastructure;

namespace SolsaTec.Tests.Web;

/// The program's own host with the app database on in-memory SQLite (the tests' replacement for
/// SQL Server) and the Mikro and licence servers pointed at ports on this machine where nothing listens.
public sealed class WebHost : WebApplicationFactory<Program>
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    /// Settings over the program's own, applied when the host first starts.
    public Dictionary<string, string> Settings { get; } = [];

    /// The schema is made by EnsureCreated and every migration is marked applied, since the
    /// SQL Server migration does not run on SQLite; the start then seeds as it does on SQL Server.
    public WebHost()
    {
        _connection.Open();
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_connection).Options);
        db.Database.EnsureCreated();
        var history = db.GetService<IHistoryRepository>();
        db.Database.ExecuteSqlRaw(history.GetCreateScript());
        foreach (var id in db.Database.GetMigrations())
            db.Database.ExecuteSqlRaw(history.GetInsertScript(new HistoryRow(id, "10.0.15")));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        builder.UseSetting("Mikro:Server", "127.0.0.1,1");
        builder.UseSetting("Mikro:IntegratedSecurity", "false");
        builder.UseSetting("Mikro:UserId", "sa");
        builder.UseSetting("Mikro:ConnectTimeoutSeconds", "1");
        builder.UseSetting("License:ServerUrl", "http://127.0.0.1:1/");
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
        builder.ConfigureServices(services =>
        {
            foreach (var d in services.Where(d => d.ServiceType.IsGenericType
                         && d.ServiceType.GenericTypeArguments.Contains(typeof(AppDbContext))).ToList())
                services.Remove(d);
            // The migration is SQL Server's; SQLite sees its provider annotations as model changes.
            services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite(_connection)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)));
        });
    }

    public AppDbContext Db() => Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _connection.Dispose();
    }
}
