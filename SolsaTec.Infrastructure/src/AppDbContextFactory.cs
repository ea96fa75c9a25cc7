/*
 * Gives the EF Core design-time tools an AppDbContext set up for SQL Server with a fixed local
 * connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SolsaTec.Infrastructure;

/// <summary>Yalnızca dotnet-ef için: migration üretirken veritabanına bağlanılmaz.</summary>
public sealed class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    /// <summary>
    /// The args array is never read.
    /// </summary>
    public AppDbContext CreateDbContext(string[] args) => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseSqlServer("Server=localhost;Database=SolsaTec;Integrated Security=true;TrustServerCertificate=true")
        .Options);
}
