/*
 * Writes a one-off T-SQL script that a person runs by hand to see which compiled rules of a
 * control flag which rows of one table. Build emits a header comment, a USE batch and DECLAREs for
 * the values a trigger would pass, then one SELECT per clause in list order. OperationGuard and
 * OperationNames turn each clause's operation flags into that clause's filter and its readable
 * label. The @Kayit and @UpdatedColumns variables are declared only when something in the script
 * refers to them.
 */
using SolsaTec.Domain.Compilation;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Mikro.Rules;

/// Bir kontrolün derlenmiş hâlini tek seferlik, çalıştırılabilir bir SSMS
/// script'ine döker.
///
/// Her kural ayrı bir SELECT'tir, sonuç grid'inin hangi satırının hangi
/// kurala ait olduğu doğrudan görünsün diye. Bir SELECT'in satırı varsa o
/// kural o kaydı İHLAL EDİYOR demektir; yoksa etmiyor.
public static class RuleScriptBuilder
{
    public static string Build(
        string databaseName,
        string controlName,
        string tableName,
        string? identityColumn,
        IReadOnlyList<ScriptClause> clauses)
    {
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("/* ─────────────────────────────────────────────────────────────");
        sb.AppendLine($"   SolsaTec — kontrol: {controlName}");
        sb.AppendLine($"   Veritabanı: {databaseName}     Tablo: {tableName}");
        sb.AppendLine($"   Kural sayısı: {clauses.Count}");
        sb.AppendLine();
        sb.AppendLine("   Her sorgu bir kuralın İHLAL yüklemini çalıştırır.");
        sb.AppendLine("   SATIR DÖNERSE o kural o kaydı engeller; boş dönerse engellemez.");
        if (!string.IsNullOrWhiteSpace(identityColumn))
        {
            sb.AppendLine();
            sb.AppendLine("   TEK BİR KAYDI DENEMEK İÇİN: aşağıdaki @Kayit değişkenine o kaydın");
            sb.AppendLine($"   {identityColumn} değerini yazın; bütün sorgular ona daralır.");
        }
        sb.AppendLine("   ───────────────────────────────────────────────────────────── */");
        sb.AppendLine();

        // Everything after this single GO is one batch, and T-SQL variables declared with DECLARE
        // do not outlive a GO, so all DECLAREs and SELECTs must stay below it.
        sb.AppendLine($"USE [{databaseName}];");
        sb.AppendLine("GO");
        sb.AppendLine();

        // This uses the same condition as the header hint and the filter at the start of each
        // SELECT, because @Kayit is declared and referenced only when an identity column is known.
        if (!string.IsNullOrWhiteSpace(identityColumn))
        {
            sb.AppendLine("-- Denenecek kayıt. NULL bırakılırsa tablonun tamamı taranır.");
            sb.AppendLine($"DECLARE @Kayit uniqueidentifier = NULL;   -- örn. '3F2A…' ({identityColumn})");
            sb.AppendLine();
        }

        sb.AppendLine("-- Trigger'ın kurala geçirdiği parametreler. Değiştirip üç işlemi de deneyebilirsiniz.");
        // These codes are the same 1/2/3 that OperationGuard tests @Operation against.
        sb.AppendLine("DECLARE @Operation tinyint = 1;   -- 1 ekleme · 2 güncelleme · 3 silme");
        sb.AppendLine("DECLARE @UserNo    int     = 0;   -- işlemi yapan Mikro kullanıcısı (0 ve 1 muaftır)");
        sb.AppendLine();

        // Maske yalnız bir yüklem @UpdatedColumns kullanıyorsa tanımlanır;
        // yoksa boşuna tanımlanmış olurdu.
        if (MaskeGerekiyor(clauses))
        {
            sb.AppendLine("-- Bu kontrol \"değişti / değişmedi\" işleci kullanıyor, o yüzden hangi kolonlara");
            sb.AppendLine("-- dokunulduğunun maskesi gerekiyor. Aşağıdaki değer TÜM kolonlara dokunulmuş");
            sb.AppendLine("-- sayar — yani en geniş hâli. Belirli bir alana dokunulmamış gibi denemek için");
            sb.AppendLine("-- maskeyi sıfırlayın: CAST(REPLICATE(CHAR(0), 1024) AS varbinary(1024))");
            // REPLICATE(CHAR(255), 1024) gives 1024 bytes with every bit set.
            sb.AppendLine("DECLARE @UpdatedColumns varbinary(1024) = CAST(REPLICATE(CHAR(255), 1024) AS varbinary(1024));");
            sb.AppendLine();
        }

        foreach (var r in clauses)
        {
            sb.AppendLine("-- ─────────────────────────────────────────────────────────────");
            sb.AppendLine($"-- {r.No}. kural — {r.Ozet}");
            sb.AppendLine($"--    Ne zaman : {OperationNames(r.Operations)}");
            if (!string.IsNullOrWhiteSpace(r.Mesaj))
                sb.AppendLine($"--    Mesaj    : {r.Mesaj.Replace("\r", "").Replace("\n", " ")}");
            sb.AppendLine("-- ─────────────────────────────────────────────────────────────");
            // TOP 1 is enough, because a single returned row already shows that the rule is
            // violated.
            sb.AppendLine("SELECT TOP 1 *");
            sb.AppendLine($"FROM dbo.[{tableName}] R");

            // Derlenmiş kuralın ek birleştirmesi varsa metin olduğu gibi verilir.
            if (r.Compiled.ExtensionJoin is { } join)
                sb.AppendLine(join.Trim());

            // Either branch opens WHERE, so every later condition can start with AND;
            // OperationGuard always yields a condition, even when no operation is set.
            if (string.IsNullOrWhiteSpace(identityColumn))
                sb.AppendLine($"WHERE {OperationGuard(r.Operations)}");
            else
            {
                sb.AppendLine($"WHERE (@Kayit IS NULL OR R.[{identityColumn}] = @Kayit)");
                sb.AppendLine($"  AND {OperationGuard(r.Operations)}");
            }

            // Compiled predicates are wrapped in parentheses so an OR inside them cannot escape
            // the surrounding ANDs.
            sb.AppendLine($"  AND ({r.Compiled.ViolationPredicate})");

            if (r.Compiled.UserScopePredicate is { } scope)
                sb.AppendLine($"  AND ({scope})");

            // Güncellemede kural yalnız anlamlı bir değişiklik varsa devreye girer.
            if (r.Compiled.MeaningfulChangePredicate is { } meaningful)
                sb.AppendLine($"  AND (@Operation <> 2 OR ({meaningful}))");

            sb.AppendLine(";");
            sb.AppendLine();
        }

        // TrimEnd drops the blank line left after the last SELECT, so the script ends with exactly
        // one newline.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    /// Bu sefer üretilen yüklemlerden biri `@UpdatedColumns` kullanıyor mu?
    private static bool MaskeGerekiyor(IReadOnlyList<ScriptClause> clauses) =>
        clauses.Any(c =>
            c.Compiled.ViolationPredicate.Contains("@UpdatedColumns", StringComparison.Ordinal) ||
            (c.Compiled.MeaningfulChangePredicate ?? "").Contains("@UpdatedColumns", StringComparison.Ordinal));

    private static string OperationGuard(RuleOperations operations)
    {
        var ops = new List<int>();
        if (operations.HasFlag(RuleOperations.Insert)) ops.Add(1);
        if (operations.HasFlag(RuleOperations.Update)) ops.Add(2);
        if (operations.HasFlag(RuleOperations.Delete)) ops.Add(3);
        return ops.Count == 0 ? "1 = 0" : $"@Operation IN ({string.Join(", ", ops)})";
    }

    /// <summary>
    /// This checks the flags in the same order as OperationGuard, so Update alone becomes
    /// "güncelleme" and no flags becomes "—".
    /// </summary>
    private static string OperationNames(RuleOperations operations)
    {
        var parts = new List<string>();
        if (operations.HasFlag(RuleOperations.Insert)) parts.Add("ekleme");
        if (operations.HasFlag(RuleOperations.Update)) parts.Add("güncelleme");
        if (operations.HasFlag(RuleOperations.Delete)) parts.Add("silme");
        return parts.Count == 0 ? "—" : string.Join(" / ", parts);
    }
}

/// RuleScriptBuilder.Build'e verilen tek bir kuralın script'e dökülecek hâli.
public sealed record ScriptClause(int No, string Ozet, string? Mesaj, RuleOperations Operations, CompiledRule Compiled);
