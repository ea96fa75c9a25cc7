using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure.Entities;

namespace SolsaTec.Infrastructure;

/// <summary>
/// Uygulama veritabanı. CompiledRules ve Violations tablolarını Mikro tetikleyicileri de ad ve
/// sütun adlarıyla okur/yazar (TriggerTemplate); bu adlar değişmemeli.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options)
    : IdentityDbContext<AppUser, AppRole, Guid>(options)
{
    public DbSet<ControlRule> ControlRules => Set<ControlRule>();
    public DbSet<ControlRuleClause> ControlRuleClauses => Set<ControlRuleClause>();
    public DbSet<CompiledRule> CompiledRules => Set<CompiledRule>();
    public DbSet<Violation> Violations => Set<Violation>();
    public DbSet<TablePause> TablePauses => Set<TablePause>();
    public DbSet<InstalledLicense> Licenses => Set<InstalledLicense>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        builder.Entity<ControlRule>().HasMany(r => r.Clauses).WithOne(c => c.ControlRule)
            .HasForeignKey(c => c.ControlRuleId).OnDelete(DeleteBehavior.Cascade);
        // The Id is the clause's Id, never generated here.
        builder.Entity<CompiledRule>(e =>
        {
            e.ToTable("CompiledRules");
            e.Property(c => c.Id).ValueGeneratedNever();
        });
        // Id is an identity column: the trigger inserts rows without it.
        builder.Entity<Violation>(e =>
        {
            e.ToTable("Violations");
            e.Property(v => v.Id).ValueGeneratedOnAdd();
        });
        builder.Entity<InstalledLicense>(e =>
        {
            e.ToTable("tblLisans");
            e.HasKey(l => l.Module);
        });
    }
}
