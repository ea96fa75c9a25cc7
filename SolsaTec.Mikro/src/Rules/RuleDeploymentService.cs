/*
 * Prepares a rule for a table by reading that table from the Mikro catalog and compiling the rule
 * against it. It then either tries the compiled rule through RuleValidator or hands trigger work
 * to MikroDeployer. PrepareAsync is the shared first step for ValidateOnlyAsync and CompileAsync,
 * and it turns catalog and compile exceptions into an error message instead of throwing. Every
 * catalog read, validation and deployer call reuses the connection string, application database
 * and session flag given to the constructor.
 */
using Microsoft.Data.SqlClient;
using SolsaTec.Domain.Compilation;
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Rules;
using SolsaTec.Mikro.Catalog;
using SolsaTec.Mikro.Deployment;

namespace SolsaTec.Mikro.Rules;

/// <summary>
/// When validation ran, Success mirrors RuleValidationResult.Compiles; Failed covers errors raised
/// before validation and leaves every other field null.
/// </summary>
public sealed record RuleDeploymentResult(
    bool Success, string? Error, CompiledRule? Compiled, RuleValidationResult? Validation, string? IdentityColumn)
{
    public static RuleDeploymentResult Failed(string error) => new(false, error, null, null, null);
}

/// Bir kuralı derleyip doğrulayan ve tablosunun trigger'ını kuran servis.
public sealed class RuleDeploymentService
{
    private readonly string _connectionString;
    /// <summary>
    /// One compiler instance serves every PrepareAsync call on this service.
    /// </summary>
    private readonly RuleCompiler _compiler = new();
    private string? _appDatabase;
    private bool _requireMikroSession;

    public RuleDeploymentService(string connectionString, string? appDatabase, bool requireMikroSession = true)
    {
        _appDatabase = appDatabase;
        _requireMikroSession = requireMikroSession;
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    /// Derle + çalışıyor mu dene.
    public async Task<RuleDeploymentResult> ValidateOnlyAsync(
        RuleDefinition rule, CancellationToken ct = default)
    {
        var prepared = await PrepareAsync(rule, ct);
        if (prepared.Error is not null)
            return RuleDeploymentResult.Failed(prepared.Error);

        // This runs only when preparation produced no error, so Table and Compiled are set here
        // and the ! assertions hold.
        var validation = await new RuleValidator(_connectionString, 20).ValidateAsync(
            prepared.Compiled!, prepared.Table!.Name, prepared.Table.IdentityColumn, ct);

        return new RuleDeploymentResult(
            validation.Compiles, validation.Error, prepared.Compiled, validation, prepared.Table.IdentityColumn);
    }

    public async Task<(string? Error, TableInfo? Table, CompiledRule? Compiled)> CompileAsync(
        RuleDefinition rule, CancellationToken ct = default)
    {
        var p = await PrepareAsync(rule, ct);
        return (p.Error, p.Table, p.Compiled);
    }

    private async Task<Prepared> PrepareAsync(RuleDefinition rule, CancellationToken ct)
    {
        var reader = new MikroCatalogReader(_connectionString);
        TableInfo? table;
        try
        {
            table = await reader.ReadTableAsync(rule.TableName, ct);
        }
        catch (CatalogException ex)
        {
            // A catalog failure leaves both the table and the compiled rule null.
            return new Prepared(ex.Message, null, null);
        }

        try
        {
            return new Prepared(null, table, _compiler.Compile(rule, table));
        }
        catch (Exception ex) when (ex is RuleCompilationException or CatalogException)
        {
            // A compile failure keeps the table already read, so CompileAsync callers still get it
            // alongside the message; exceptions of any other type propagate.
            return new Prepared(ex.Message, table, null);
        }
    }

    /// Tablonun trigger'ının kurulu olmasını sağlar.
    public Task<bool> EnsureTriggerAsync(string tableName, CancellationToken ct = default) =>
        new MikroDeployer(_connectionString, _appDatabase, _requireMikroSession).EnsureTriggerAsync(tableName, ct);

    /// Tablonun trigger'ının durumunu veritabanından okur.
    public async Task<TriggerState> CheckTriggerAsync(string tableName, CancellationToken ct = default) =>
        await new MikroDeployer(_connectionString, _appDatabase, _requireMikroSession).GetTriggerStateAsync(tableName, ct);

    private sealed record Prepared(string? Error, TableInfo? Table, CompiledRule? Compiled);
}
