/*
 * Checks that a compiled rule's SQL runs against the live table by executing it once through
 * sp_executesql with placeholder parameter values. It reports success, or the server's error
 * message, together with the elapsed time, and the query's result itself is discarded.
 */
using System.Data;
using System.Diagnostics;
using Dapper;
using Microsoft.Data.SqlClient;
using SolsaTec.Domain.Compilation;

namespace SolsaTec.Mikro.Rules;

public sealed class RuleValidator(string connectionString, int timeoutSeconds = 20)
{
    private readonly string _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

    public async Task<RuleValidationResult> ValidateAsync(CompiledRule compiled, string tableName, string identityColumn, CancellationToken ct = default)
    {
        // The table is aliased R and ExtensionJoin is appended right after the alias, so it must
        // be empty or start with whitespace. TOP 1 with an assignment stops at the first violating
        // row.
        var sql = $"SELECT TOP 1 @Found = CAST(1 AS bit) FROM dbo.{Quote(tableName)} R{compiled.ExtensionJoin} WHERE ({compiled.ViolationPredicate})" + (compiled.UserScopePredicate is null ? "" : $" AND ({compiled.UserScopePredicate})");

        var watch = Stopwatch.StartNew();
        // Any exception, including a timeout or a cancellation, becomes a failed result rather
        // than being thrown. The elapsed time includes opening the connection.
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(ct);
            var sqlParameters = new DynamicParameters();
            sqlParameters.Add("@stmt", sql);
            // Declares the parameters the predicates may reference so the statement compiles. The
            // values below are fixed dummies: 1024 zero bytes, operation 1 and user 0.
            const string declareParams = "@UpdatedColumns varbinary(1024), @Operation tinyint, @UserNo int, @Found bit OUTPUT";
            sqlParameters.Add("@params", declareParams);
            sqlParameters.Add("@UpdatedColumns", new byte[1024], System.Data.DbType.Binary);
            sqlParameters.Add("@Operation", (byte)1, DbType.Byte);
            sqlParameters.Add("@UserNo", 0);
            sqlParameters.Add("@Found", dbType: DbType.Boolean, direction: ParameterDirection.Output);
            await connection.ExecuteAsync(new CommandDefinition("sp_executesql", sqlParameters, commandTimeout: timeoutSeconds, commandType: CommandType.StoredProcedure, cancellationToken: ct));
            watch.Stop();
            return new RuleValidationResult(true, null, watch.ElapsedMilliseconds);
        }
        catch (SqlException ex) { watch.Stop(); return RuleValidationResult.Failed(ex.Message, watch.ElapsedMilliseconds); }
        catch (Exception ex) { watch.Stop(); return RuleValidationResult.Failed(ex.Message, watch.ElapsedMilliseconds); }
    }

    /// <summary>
    /// Doubles each closing bracket, so "A]B" becomes "[A]]B]".
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
}
