using Dapper;
using Microsoft.Data.SqlClient;
using SolsaTec.Domain.Catalog;
using SolsaTec.Mikro.Deployment;

namespace SolsaTec.Mikro.Catalog;

/// <summary>
/// Bir şirket veritabanının tablolarını ve alanlarını okur, gömülü katalogla (<see cref="MikroCatalog"/>)
/// birleştirir: adlar, kod listeleri, türetilmiş alanlar, gürültü alanları ve kayıt etiketi.
/// </summary>
public sealed class MikroCatalogReader(string connectionString)
{
    private readonly string _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

    // Mikro's who/when columns go to RecordInfo, its technical columns to Hidden; matched by suffix.
    private static readonly string[] RecordInfoSuffixes = ["_create_user", "_create_date", "_lastup_user", "_lastup_date"];
    private static readonly string[] HiddenSuffixes =
        ["_DBCno", "_SpecRECno", "_RECno", "_iptal", "_hidden", "_kilitli", "_degisti", "_checksum", "_special1", "_special2", "_special3", "_fileid"];

    /// <summary>Veritabanındaki dbo tabloları; katalogdakiler kendi adıyla ve düzenlenmiş olarak.</summary>
    public async Task<IReadOnlyList<MikroTableSummary>> ListTablesAsync(CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        const string sql = "SELECT t.name FROM sys.tables t WHERE t.schema_id = SCHEMA_ID(@Schema) AND t.is_ms_shipped = 0 ORDER BY t.name;";
        var names = await connection.QueryAsync<string>(new CommandDefinition(sql, new { Schema = "dbo" }, cancellationToken: ct));
        return names.Select(n => MikroCatalog.Table(n) is { } t
            ? new MikroTableSummary(n, t.Name, true)
            : new MikroTableSummary(n, n, false)).ToList();
    }

    /// <summary>
    /// Tablonun kurallara açılan hali. Tablo yoksa ya da Guid anahtarı yoksa <see cref="CatalogException"/>.
    /// </summary>
    public async Task<TableInfo> ReadTableAsync(string tableName, CancellationToken ct = default)
    {
        var view = ExtensionViews.For(tableName);
        // Table columns first, then the extension view's; column_id is what COLUMNS_UPDATED() counts by.
        // sys.types is joined on the base type, so alias types read as their system type.
        const string sql = """
            SELECT CAST(CASE WHEN c.object_id = OBJECT_ID(N'dbo.' + QUOTENAME(@Table), N'U') THEN 0 ELSE 1 END AS bit) AS FromView,
                   c.column_id AS Ordinal, c.name AS Name, ISNULL(t.name, N'') AS TypeName, c.is_nullable AS IsNullable,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i
                        JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                        WHERE i.object_id = c.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id)
                        THEN 1 ELSE 0 END AS bit) AS IsKey
            FROM sys.columns c
            LEFT JOIN sys.types t ON t.user_type_id = c.system_type_id
            WHERE c.object_id IN (OBJECT_ID(N'dbo.' + QUOTENAME(@Table), N'U'), OBJECT_ID(N'dbo.' + QUOTENAME(@View), N'V'))
            ORDER BY FromView, c.column_id;
            """;
        await using var connection = new SqlConnection(_connectionString);
        var rows = (await connection.QueryAsync<(bool FromView, int Ordinal, string Name, string TypeName, bool IsNullable, bool IsKey)>(
            new CommandDefinition(sql, new { Table = tableName, View = view?.Name }, cancellationToken: ct))).ToList();

        var columns = rows.Where(r => !r.FromView).ToList();
        if (columns.Count == 0)
            throw new CatalogException($"'{tableName}' tablosu veritabanında bulunamadı.");
        // The Guid key: the primary key if it is a uniqueidentifier, else Mikro's <prefix>_Guid column.
        var identity = columns
            .Where(r => r.TypeName == "uniqueidentifier" && (r.IsKey || r.Name.EndsWith("_Guid", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(r => r.IsKey).Select(r => r.Name).FirstOrDefault()
            ?? throw new CatalogException($"'{tableName}' tablosunda Guid anahtarı yok; bu tabloya kontrol yazılamaz.");

        var entry = MikroCatalog.Table(tableName);
        var known = new Dictionary<string, CatalogField>(entry?.Fields ?? [], StringComparer.OrdinalIgnoreCase);
        var fields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            // A view column whose name the table already has (at least the join key) is left out.
            if (r.FromView && fields.ContainsKey(r.Name)) continue;
            var kind = KindOf(r.TypeName);
            var (min, max) = Range(r.TypeName);
            known.TryGetValue(r.Name, out var cf);
            fields[r.Name] = new FieldInfo
            {
                Key = r.Name,
                DisplayName = cf?.Name ?? r.Name,
                Kind = kind ?? ValueKind.Text,
                Source = r.FromView ? FieldSource.ViewColumn : FieldSource.Column,
                SqlExpression = r.Name,
                Ordinal = r.FromView ? null : r.Ordinal,
                IsInteger = min is not null,
                MinValue = min,
                MaxValue = max,
                // The view is LEFT JOINed, so its columns can always be NULL.
                CanBeRealNull = r.FromView || r.IsNullable,
                ViewName = r.FromView ? view!.Name : null,
                Group = r.FromView ? FieldGroup.Normal : GroupOf(r.Name, identity, kind is null),
                CodeList = cf is null ? null : MikroCatalog.Codes(cf),
            };
        }

        if (entry?.Computed is { } computed)
            foreach (var (key, c) in computed)
                // An expression can yield NULL whatever its columns hold.
                fields[key] = new FieldInfo
                {
                    Key = key, DisplayName = c.Name, Kind = ComputedKind(c.Kind),
                    Source = FieldSource.Computed, SqlExpression = c.Sql, CanBeRealNull = true,
                };

        return new TableInfo
        {
            Name = tableName,
            DisplayName = entry?.Name ?? tableName,
            IdentityColumn = identity,
            Fields = fields,
            UserColumn = columns.Select(r => r.Name).FirstOrDefault(n => n.EndsWith("_lastup_user", StringComparison.OrdinalIgnoreCase)),
            RecordLabelExpression = entry?.RecordLabel,
            NoiseFields = new HashSet<string>(entry?.Noise ?? [], StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>Null for a type no operator fits (binary, xml, text/ntext...): such a column is Hidden.</summary>
    private static ValueKind? KindOf(string type) => type switch
    {
        "char" or "varchar" or "nchar" or "nvarchar" => ValueKind.Text,
        "tinyint" or "smallint" or "int" or "bigint" or "decimal" or "numeric" or "float" or "real" or "money" or "smallmoney" => ValueKind.Number,
        "date" or "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" => ValueKind.Date,
        "bit" => ValueKind.Boolean,
        "uniqueidentifier" => ValueKind.Guid,
        _ => null,
    };

    private static (long? Min, long? Max) Range(string type) => type switch
    {
        "tinyint" => (byte.MinValue, byte.MaxValue),
        "smallint" => (short.MinValue, short.MaxValue),
        "int" => (int.MinValue, int.MaxValue),
        "bigint" => (long.MinValue, long.MaxValue),
        _ => (null, null),
    };

    private static FieldGroup GroupOf(string column, string identity, bool unsupported) =>
        unsupported || column.Equals(identity, StringComparison.OrdinalIgnoreCase) || EndsWithAny(column, HiddenSuffixes) ? FieldGroup.Hidden
        : EndsWithAny(column, RecordInfoSuffixes) ? FieldGroup.RecordInfo
        : FieldGroup.Normal;

    private static bool EndsWithAny(string column, string[] suffixes) =>
        suffixes.Any(s => column.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>The catalog names a computed field's kind by its <see cref="ValueKind"/> name.</summary>
    private static ValueKind ComputedKind(string kind) =>
        Enum.TryParse<ValueKind>(kind, true, out var k) ? k
            : throw new CatalogException($"Katalogda bilinmeyen alan türü: '{kind}'.");
}
