using Microsoft.EntityFrameworkCore;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Mikro;

namespace SolsaTec.Infrastructure.Services;

public sealed record TablePauseState(
    string CompanyCode,
    string TableName,
    bool   Paused,
    DateTime? Since,
    string? By,
    string? Reason);

/// <summary>
/// Tablo Durdurma: bir firma.tablo çifti için durdurma kaydını TablePauses tablosunda tutar.
/// CompiledRule.TablePaused UI için bir denormalize durum; tek gerçek veri burası.
/// </summary>
public sealed class TablePauseService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public TablePauseService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<bool> SetPausedAsync(
        string companyCode, string tableName, bool paused,
        string? by = null, string? reason = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var existing = await db.TablePauses
            .FirstOrDefaultAsync(t => t.CompanyCode == companyCode && t.TableName == tableName, ct);

        // A repeated request is a no-op that returns false, e.g. pausing a table that already has
        // a pause row.
        if (paused == (existing != null)) return false; // zaten o durumda

        if (paused)
        {
            db.TablePauses.Add(new TablePause
            {
                CompanyCode = companyCode,
                TableName   = tableName,
                PausedAt    = DateTime.UtcNow,
                PausedBy    = by,
                Reason      = reason,
            });
        }
        else
        {
            // Existing is non-null here, because the check above returned unless a row exists when
            // resuming.
            db.TablePauses.Remove(existing!);
        }

        // Denormalize CompiledRule.TablePaused senkronu.
        // ExecuteUpdate: client-evaluation yok, tek UPDATE statement.
        var dbName = MikroNaming.DatabaseName(companyCode);
        // ExecuteUpdateAsync sends its UPDATE at once, outside SaveChangesAsync, so the rule flags
        // change before the pause row is added or removed; one transaction commits both or neither.
        // Rules are matched by the company's database name, not the company code.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        await db.CompiledRules
            .Where(c => c.DatabaseName == dbName && c.TableName == tableName)
            .ExecuteUpdateAsync(u => u.SetProperty(c => c.TablePaused, paused), ct);

        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return true;
    }

    public async Task<IReadOnlyList<TablePauseState>> ListPausedAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Only paused tables have rows, so Paused is always true in this list.
        return await db.TablePauses
            .OrderBy(t => t.CompanyCode)
            .ThenBy(t => t.TableName)
            .Select(t => new TablePauseState(t.CompanyCode, t.TableName, true, t.PausedAt, t.PausedBy, t.Reason))
            .ToListAsync(ct);
    }

    /// <summary>
    /// This uses the caller's context so the check fits the caller's unit of work. A row's
    /// existence is the paused state.
    /// </summary>
    public static Task<bool> IsPausedAsync(AppDbContext db, string companyCode, string tableName, CancellationToken ct) =>
        db.TablePauses.AnyAsync(t => t.CompanyCode == companyCode && t.TableName == tableName, ct);
}
