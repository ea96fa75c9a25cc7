/*
 * Renders Mikro SQL check scripts from compiled rules and compares the output text line by line.
 * Each test compiles rules with RuleCompiler over the Cari table from RuleCompilerTests and wraps
 * them in ScriptClause entries. These go to RuleScriptBuilder.Build together with a database, a
 * control name, a table and an optional identity column. The first test pins the header, the USE
 * batch, the record parameter and one whole clause. The second drops the identity column and
 * checks the full-table scan, the update-mask declaration and the clauses for an update-only rule
 * and a rule with no operations.
 */
using SolsaTec.Domain.Compilation;
using SolsaTec.Domain.Rules;
using SolsaTec.Mikro.Rules;
using SolsaTec.Tests.Domain;

namespace SolsaTec.Tests.Mikro;

public class RuleScriptBuilderTests
{
    /// <summary>
    /// Compiles against RuleCompilerTests.Cari, the table definition shared with the compiler
    /// tests, so field keys resolve against that fixture's columns.
    /// </summary>
    static CompiledRule Compile(RuleDefinition rule) => new RuleCompiler().Compile(rule, RuleCompilerTests.Cari);

    [Fact]
    public void Script_narrows_to_one_record_and_runs_each_clause()
    {
        // The with expression limits the rule to user number 7, which appears in the script as the
        // @UserNo IN (7) condition.
        var plain = Compile(RuleCompilerTests.Rule(ConditionGroup.All(
            ConditionLeaf.Of("depo_adi", CompareOperator.IsNotEmpty))) with { UserNumbers = [7], UserScope = UserScopeMode.OnlySelected });
        var clauses = new[]
        {
            new ScriptClause(1, "Depo adı dolu", "Depo\r\nboş", RuleOperations.Insert | RuleOperations.Delete, plain),
        };

        var script = RuleScriptBuilder.Build("MikroDesktop_AA", "Cari kontrol", "CARI_HESAPLAR", "cari_Guid", clauses);

        // The expectations use Environment.NewLine, so the builder's line endings are expected to
        // follow the platform.
        var nl = Environment.NewLine;
        Assert.Contains("   SolsaTec — kontrol: Cari kontrol" + nl + "   Veritabanı: MikroDesktop_AA     Tablo: CARI_HESAPLAR" + nl + "   Kural sayısı: 1" + nl, script);
        Assert.Contains("USE [MikroDesktop_AA];" + nl + "GO" + nl, script);
        Assert.Contains("DECLARE @Kayit uniqueidentifier = NULL;   -- örn. '3F2A…' (cari_Guid)", script);
        Assert.DoesNotContain("DECLARE @UpdatedColumns", script);
        // The clause's assertion is wrapped in NOT, so the query returns a row only where the
        // record breaks the rule.
        Assert.EndsWith(string.Join(nl,
            "-- 1. kural — Depo adı dolu",
            "--    Ne zaman : ekleme / silme",
            "--    Mesaj    : Depo boş",
            "-- ─────────────────────────────────────────────────────────────",
            "SELECT TOP 1 *",
            "FROM dbo.[CARI_HESAPLAR] R",
            "LEFT OUTER JOIN dbo.[Quanolor_CARI_HESAPLAR] X0 ON X0.[cari_Guid] = R.[cari_Guid]",
            "WHERE (@Kayit IS NULL OR R.[cari_Guid] = @Kayit)",
            "  AND @Operation IN (1, 3)",
            "  AND (NOT ((X0.[Depo Adı] <> N'')))",
            "  AND ((@UserNo IN (7)))",
            ";") + nl, script);
    }

    [Fact]
    public void Script_without_identity_scans_the_table_and_declares_the_mask_when_used()
    {
        // A Touched leaf is what makes the builder declare @UpdatedColumns. The first test has no
        // such leaf and asserts that the declaration is absent.
        var touched = Compile(RuleCompilerTests.Rule(ConditionGroup.All(
            ConditionLeaf.Of("cari_kod", CompareOperator.Touched)), mode: AssertionMode.MustNotHold, ops: RuleOperations.Update));
        var ignoring = Compile(RuleCompilerTests.Rule(ConditionGroup.All(
            ConditionLeaf.Of("cari_unvan1", CompareOperator.IsEmpty)), ops: RuleOperations.Update));
        var clauses = new[]
        {
            new ScriptClause(1, "Kod değişmesin", null, RuleOperations.Update, touched),
            new ScriptClause(2, "Hiç", " ", RuleOperations.None, ignoring),
        };

        // A null identity column removes @Kayit entirely, so each clause's WHERE starts directly
        // with the operation filter.
        var script = RuleScriptBuilder.Build("MikroDesktop_AA", "K", "CARI_HESAPLAR", null, clauses);

        Assert.DoesNotContain("@Kayit", script);
        // The default mask is 1024 bytes of 255 with every bit set, so a script run by hand treats
        // every column as changed.
        Assert.Contains("DECLARE @UpdatedColumns varbinary(1024) = CAST(REPLICATE(CHAR(255), 1024) AS varbinary(1024));", script);
        Assert.Contains("WHERE @Operation IN (2)" + Environment.NewLine, script);
        Assert.Contains("--    Ne zaman : —" + Environment.NewLine, script);
        // RuleOperations.None yields a WHERE that can never hold. The blank message " " leaves out
        // the Mesaj line, exactly as the null message does.
        Assert.Contains("WHERE 1 = 0" + Environment.NewLine, script);
        Assert.DoesNotContain("Mesaj    :", script);
        // Gürültü alanı (sıra 10) maskeden düşer; anlamlı değişiklik yalnız güncellemeyi daraltır.
        Assert.Contains("  AND (@Operation <> 2 OR (((SUBSTRING(@UpdatedColumns, 1, 1) & 255) <> 0 OR (SUBSTRING(@UpdatedColumns, 2, 1) & 1) <> 0)))", script);
    }
}
