/*
 * Inspects and maintains the Quanolor rule triggers and extension views in a SQL Server database
 * through Dapper. Each public method opens its own connection via OpenAsync and disposes it at the
 * end, so no connection or transaction is shared between calls. Trigger state is read from the
 * trigger's definition text in sys.sql_modules, and Stamp pulls the version and database stamps
 * out of that text. Describe then sets the expected values from this deployer's appDatabase and
 * requireMikroSession so that TriggerState can compare them. EnsureTriggerAsync chains that state
 * check with DeployTriggerAsync, which runs the DDL built by TriggerTemplate.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace SolsaTec.Mikro.Deployment;

public sealed record TriggerState(string TableName, bool Exists, string? Version, string? AppDatabase = null)
{
    /// <summary>
    /// These defaults apply only to states built directly. Describe replaces both with this
    /// deployer's settings, so a state built elsewhere without an initializer expects an empty
    /// database name.
    /// </summary>
    public string ExpectedVersion { get; init; } = TriggerTemplate.Version(true);
    public string? ExpectedAppDatabase { get; init; } = "";
    /// <summary>True only when the deployed trigger has the expected version and points at the expected database.</summary>
    public bool IsCurrent => Exists && Version == ExpectedVersion && AppDatabase == ExpectedAppDatabase;
    /// <summary>
    /// The checks run in order: a missing trigger first, then a version mismatch, then a database
    /// mismatch. A current trigger yields null, and a stamp absent from the definition appears as a
    /// placeholder in the message.
    /// </summary>
    public string? Reason => Exists ? Version != ExpectedVersion ? $"Sürüm eski ({Version ?? "damgasız"} → {ExpectedVersion})" : AppDatabase != ExpectedAppDatabase ? $"Yanlış veritabanına bakıyor ({AppDatabase ?? "—"} → {ExpectedAppDatabase})" : null : "Kayıt izleyici yok";
}


public sealed class MikroDeployer(string connectionString, string appDatabase, bool requireMikroSession = true)
{
    private readonly string _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    private readonly string appDatabase = appDatabase;
    private readonly bool requireMikroSession = requireMikroSession;

    private async Task<SqlConnection> OpenAsync(CancellationToken ct) { var c = new SqlConnection(_connectionString); await c.OpenAsync(ct); return c; }

    public async Task<TriggerState> GetTriggerStateAsync(string tableName, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        const string sql = "SELECT m.definition\nFROM sys.triggers t\nJOIN sys.sql_modules m ON m.object_id = t.object_id\nWHERE t.parent_id = OBJECT_ID(@Tablo) AND t.name = @Trigger;";
        // OBJECT_ID returns NULL for a table not in dbo, so no row matches and ExecuteScalarAsync
        // yields null. That case is reported the same way as a missing trigger.
        var def = await c.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { Tablo = "dbo." + tableName, Trigger = MikroSchema.TriggerName(tableName) }, cancellationToken: ct));
        return def is null ? Describe(tableName, false, null, null) : Describe(tableName, true, Stamp(def, TriggerTemplate.VersionMarker), Stamp(def, TriggerTemplate.DatabaseMarker));
    }

    private TriggerState Describe(string tableName, bool exists, string? version, string? bulunanDb) =>
        new(tableName, exists, version, bulunanDb) { ExpectedVersion = TriggerTemplate.Version(requireMikroSession), ExpectedAppDatabase = appDatabase };

    /// <summary>Deploy only when the trigger is missing or outdated.</summary>
    public async Task<bool> EnsureTriggerAsync(string tableName, CancellationToken ct = default)
    {
        var state = await GetTriggerStateAsync(tableName, ct);
        if (state.IsCurrent) return false;          // Already current — leave it alone.
        await DeployTriggerAsync(tableName, ct);
        return true;
    }

    public async Task DeployTriggerAsync(string tableName, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await connection.ExecuteAsync(new CommandDefinition(TriggerTemplate.For(tableName, appDatabase, requireMikroSession), cancellationToken: ct));
    }

    /// <summary>Every Quanolor trigger deployed in the target database, independent of the selected table.</summary>
    public async Task<IReadOnlyList<TriggerState>> ListTriggersAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The brackets make each underscore literal in LIKE, and parent_id > 0 leaves out
        // database-level triggers, which have no parent table. Every matching trigger is reported
        // as existing, so IsCurrent depends only on its stamps.
        const string sql = "SELECT OBJECT_NAME(t.parent_id) AS TableName, m.definition AS Definition\nFROM sys.triggers t\nJOIN sys.sql_modules m ON m.object_id = t.object_id\nWHERE t.name LIKE 'Quanolor[_]Trg[_]%' AND t.parent_id > 0\nORDER BY OBJECT_NAME(t.parent_id);";
        var rows = await c.QueryAsync<(string TableName, string Definition)>(new CommandDefinition(sql, cancellationToken: ct));
        var states = new List<TriggerState>();
        states.AddRange(rows.Select(r => Describe(r.TableName, true, Stamp(r.Definition, TriggerTemplate.VersionMarker), Stamp(r.Definition, TriggerTemplate.DatabaseMarker))));
        return states;
    }

    public async Task DropTriggerAsync(string tableName, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        var name = MikroSchema.TriggerName(tableName);
        // DROP TRIGGER cannot take its name as a parameter, so the statement is built with
        // QUOTENAME and run through sp_executesql. The OBJECT_ID guard makes dropping an absent
        // trigger a no-op.
        const string sql = "IF OBJECT_ID(@QualifiedName, 'TR') IS NOT NULL\nBEGIN\n    DECLARE @Statement nvarchar(400) = N'DROP TRIGGER [dbo].' + QUOTENAME(@Name);\n    EXEC sp_executesql @Statement;\nEND";
        await connection.ExecuteAsync(new CommandDefinition(sql, new { QualifiedName = "dbo." + name, Name = name }, cancellationToken: ct));
    }

    /// <summary>All known Quanolor_* extension views and whether each one exists.</summary>
    public async Task<IReadOnlyList<ExtensionViewState>> ListExtensionViewsAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        const string sql = "SELECT v.name\nFROM sys.views v\nWHERE v.name LIKE 'Quanolor[_]%' AND v.schema_id = SCHEMA_ID('dbo')\nORDER BY v.name;";
        // The set uses ordinal comparison, so the Contains check below is case-sensitive even when
        // the database collation is not.
        var names = (await connection.QueryAsync<string>(new CommandDefinition(sql, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        var states = new List<ExtensionViewState>();
        // Reports only views listed in ExtensionViews.All. Extra Quanolor_ views in the database
        // are ignored.
        states.AddRange(ExtensionViews.All.Select(v => new ExtensionViewState(v.Table, names.Contains(v.Name))));
        return states;
    }

    /// <summary>Creates or replaces a Quanolor_* extension view. Idempotent via CREATE OR ALTER.</summary>
    public async Task DeployExtensionViewAsync(ExtensionViewDefinition view, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await connection.ExecuteAsync(new CommandDefinition(view.Ddl, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the text after the first occurrence of marker up to the end of that line, trimmed,
    /// or null if the marker is absent. For example, marker "V:" in "x V: 7 \r\ny" gives "7". With
    /// no line break after the marker, the value runs to the end of the definition.
    /// </summary>
    internal static string? Stamp(string definition, string marker)
    {
        var start = definition.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return null;
        var valueStart = start + marker.Length;
        var lineEnd = definition.IndexOfAny(['\r', '\n'], valueStart);
        if (lineEnd < 0) lineEnd = definition.Length;
        return definition[valueStart..lineEnd].Trim();
    }
}
