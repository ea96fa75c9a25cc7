/*
 * Compiles a rule definition against a table's field catalog into SQL fragments: a violation
 * predicate, a message expression, view joins, a user-scope test, an update filter and a value
 * snapshot. Compile creates one Context per call. The emit methods walk the condition tree
 * recursively. Every field they resolve is recorded in Context.Used, and each view a field lives
 * in gets a stable alias index in Context.Views. The violation and message must be compiled first,
 * because the join, used-key list, snapshot and change filter are all derived from that shared
 * state.
 */
using System.Text.RegularExpressions;
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Domain.Compilation;

/// <summary>
/// Holds no per-compile state; everything a compilation gathers lives in its own Context.
/// </summary>
public sealed class RuleCompiler
{
    /// <summary>
    /// Parameter the generated SQL reads as the updated-columns bitmap, one bit per column ordinal.
    /// </summary>
    private const string UpdatedColumnsParam = "@UpdatedColumns";
    /// <summary>
    /// Prefix for view aliases: the view registered at index n is aliased Xn in both the join and
    /// field references.
    /// </summary>
    private const string ViewAlias = "X";
    private const string GroupMembershipTable = "MikroDesktop.dbo.GRUP_KULLANICILARI";
    /// <summary>
    /// At most this many used fields, taken in ordinal key order, appear in the value snapshot.
    /// </summary>
    private const int SnapshotFieldLimit = 12;
    /// <summary>
    /// Code lists longer than this are shown as raw values in the snapshot instead of as a CASE.
    /// </summary>
    private const int SnapshotCodeListLimit = 25;

    public CompiledRule Compile(RuleDefinition rule, TableInfo table)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(table);

        // Violation and message are compiled first because both fill ctx, and the result's joins,
        // keys and snapshot read it afterwards.
        var ctx = new Context(table);
        var violation = CompileViolation(rule, ctx);
        var message = CompileMessage(rule.MessageTemplate, ctx);

        // Initializers run in order, so ExtensionViews is copied before CompileValueSnapshot runs;
        // this holds because the snapshot only resolves keys already in Used, whose views were
        // registered when they were first resolved.
        return new CompiledRule
        {
            ViolationPredicate = violation,
            MessageExpression = message,
            ExtensionViews = [.. ctx.Views],
            ExtensionJoin = BuildJoin(ctx.Views, table.IdentityColumn),
            RecordLabelExpression = string.IsNullOrWhiteSpace(table.RecordLabelExpression)
                ? null : $"ISNULL(CAST(({table.RecordLabelExpression}) AS nvarchar(200)), N'')",
            UsedFieldKeys = [.. ctx.Used.OrderBy(k => k, StringComparer.Ordinal)],
            ValueSnapshotExpression = CompileValueSnapshot(ctx),
            UserScopePredicate = CompileUserScope(rule, table),
            MeaningfulChangePredicate = CompileMeaningfulChange(rule, table, ctx.Used),
        };
    }

    /// <summary>
    /// Emits one LEFT OUTER JOIN per view, aliased X0, X1 and so on in registration order so the
    /// aliases match ViewIndex, keyed on the identity column of base alias R. Outer joins keep rows
    /// with no view row, and their view columns read as NULL. Returns null when no view was used.
    /// </summary>
    private static string? BuildJoin(IReadOnlyList<string> views, string identityColumn)
    {
        if (views.Count == 0) return null;
        var id = SqlLiteral.Identifier(identityColumn);
        return string.Join("", views.Select((view, i) =>
            $" LEFT OUTER JOIN dbo.{SqlLiteral.Identifier(view)} {ViewAlias}{i} ON {ViewAlias}{i}.{id} = R.{id}"));
    }

    /// <summary>
    /// The returned predicate is true for a row that violates the rule.
    /// </summary>
    private string CompileViolation(RuleDefinition rule, Context ctx)
    {
        var scope = rule.Scope is null ? null : EmitGroup(rule.Scope, ctx, false);

        // With no assertion, the scope alone is the violation: every row inside the scope is
        // rejected.
        if (rule.Assertion is null || rule.Assertion.Children.Count == 0)
        {
            if (scope is null)
                throw new RuleCompilationException("Kural boş: ne kapsam ne şart var. Böyle bir kural tablodaki her işlemi durdururdu. En az birini doldurun.");
            return scope;
        }

        var assertion = EmitGroup(rule.Assertion, ctx, isAssertionRoot: true);
        // MustHold reports a violation when the assertion fails, hence the NOT; MustNotHold
        // reports one when the assertion is true.
        var holds = rule.Mode switch
        {
            AssertionMode.MustHold => $"NOT {assertion}",
            AssertionMode.MustNotHold => assertion,
            _ => throw new RuleCompilationException($"Bilinmeyen şart yönü: {rule.Mode}"),
        };

        // The scope narrows the rows the assertion is checked on; with no scope, the assertion
        // applies to every row.
        return scope is null ? holds : $"{scope} AND {holds}";
    }

    private static string? CompileUserScope(RuleDefinition rule, TableInfo table)
    {
        if (rule.UserScope == default) return null;

        if (rule.UserNumbers.Count == 0 && rule.RoleNumbers.Count == 0)
            throw new RuleCompilationException("Kişi kapsamı seçildi ama hiç grup veya kullanıcı belirtilmedi.");

        var conditions = new List<string>();
        if (rule.UserNumbers.Count > 0)
            conditions.Add("@UserNo IN (" + string.Join(", ", rule.UserNumbers.Distinct().OrderBy(n => n)) + ")");
        if (rule.RoleNumbers.Count > 0)
            conditions.Add($"EXISTS (SELECT 1 FROM {GroupMembershipTable} G " +
                           "WHERE G.gk_userno = @UserNo AND G.gk_groupno IN " +
                           $"({string.Join(", ", rule.RoleNumbers.Distinct().OrderBy(n => n))}))");

        var anyMatch = "(" + string.Join(" OR ", conditions) + ")";
        return rule.UserScope switch
        {
            UserScopeMode.OnlySelected => anyMatch,
            UserScopeMode.ExceptSelected => $"(NOT {anyMatch})",
            _ => throw new RuleCompilationException($"Bilinmeyen kişi kapsamı: {rule.UserScope}"),
        };
    }

    /// <summary>
    /// Only for rules that include Update: builds a test on the bitmap that is true when some
    /// column outside the ignored set changed. Null means no filtering.
    /// </summary>
    private static string? CompileMeaningfulChange(RuleDefinition rule, TableInfo table, IReadOnlySet<string> usedFieldKeys)
    {
        if (!rule.Operations.HasFlag(RuleOperations.Update)) return null;

        var ignored = new HashSet<int>();
        // A noise field is ignored only when the rule does not read it, so a rule that tests a
        // noise field still reacts to its changes.
        foreach (var key in table.NoiseFields)
        {
            if (!usedFieldKeys.Contains(key) && table.Fields.TryGetValue(key, out var noise)
                && noise.Source == FieldSource.Column && noise.Ordinal is { } noiseOrdinal)
                ignored.Add(noiseOrdinal);
        }

        foreach (var key in rule.IgnoredFieldsOnUpdate)
        {
            var field = table.Field(key);
            if (field.Source != FieldSource.Column || field.Ordinal is not { } ordinal)
                throw new RuleCompilationException($"\"{field.DisplayName}\" yok sayılamaz — yalnızca tablo alanları için geçerlidir.");
            ignored.Add(ordinal);
        }

        // Nothing ignored means any update counts, so no filter is emitted.
        if (ignored.Count == 0) return null;

        // Example: max ordinal 10 gives (10-1)/8+1 = 2 bytes. With column 3 ignored, byte 1 gets
        // mask 255-4 = 251. Byte 2 covers only columns 9 and 10, so its mask is 3.
        var maxOrdinal = table.Fields.Values.Where(f => f.Ordinal.HasValue).Max(f => f.Ordinal!.Value);
        var byteCount = (maxOrdinal - 1) / 8 + 1;
        var checks = new List<string>(byteCount);
        for (var bitmapByte = 1; bitmapByte <= byteCount; bitmapByte++)
        {
            var mask = 0;
            for (var bit = 0; bit < 8; bit++)
            {
                var column = (bitmapByte - 1) * 8 + bit + 1;
                if (column <= maxOrdinal && !ignored.Contains(column))
                    mask |= 1 << bit;
            }
            // A byte whose columns are all ignored or past the max ordinal adds no check.
            if (mask != 0)
                checks.Add($"(SUBSTRING({UpdatedColumnsParam}, {bitmapByte}, 1) & {mask}) <> 0");
        }

        // When every column is ignored, no update is meaningful, so the predicate is always false.
        return checks.Count == 0 ? "(1 = 0)" : "(" + string.Join(" OR ", checks) + ")";
    }

    private string Emit(ConditionNode node, Context ctx) =>
        node switch
        {
            ConditionGroup g => EmitGroup(g, ctx, false),
            ConditionLeaf l => EmitLeaf(l, ctx),
            _ => throw new RuleCompilationException($"Bilinmeyen düğüm tipi: {node.GetType().Name}"),
        };

    private string EmitGroup(ConditionGroup group, Context ctx, bool isAssertionRoot)
    {
        if (group.Children.Count == 0)
        {
            if (isAssertionRoot)
                throw new RuleCompilationException("Kuralın \"olması gereken\" bölümü boş olamaz.");
            // An empty nested group is neutral: Any of nothing is false, and All or None of
            // nothing is true.
            return group.Operator == GroupOperator.Any ? "(1 = 0)" : "(1 = 1)";
        }

        var parts = group.Children.Select(child => Emit(child, ctx)).ToList();
        // None is emitted as NOT over the OR, so it holds only when no child holds.
        return group.Operator switch
        {
            GroupOperator.All => "(" + string.Join(" AND ", parts) + ")",
            GroupOperator.Any => "(" + string.Join(" OR ", parts) + ")",
            GroupOperator.None => "(NOT (" + string.Join(" OR ", parts) + "))",
            _ => throw new RuleCompilationException($"Bilinmeyen grup operatörü: {group.Operator}"),
        };
    }

    private string EmitLeaf(ConditionLeaf leaf, Context ctx)
    {
        var field = ctx.Table.Field(leaf.FieldKey);
        // Recording the key puts the field into UsedFieldKeys and the snapshot, and exempts it
        // from noise-field ignoring.
        ctx.Used.Add(leaf.FieldKey);
        var fieldExpr = Resolve(field, ctx);

        switch (leaf.Operator)
        {
            // Empty tests delegate to EmptyValueRules, which decides by value kind and by whether
            // the column can hold a real NULL.
            case CompareOperator.IsEmpty:
                return EmptyValueRules.IsEmpty(fieldExpr, field.Kind, field.CanBeRealNull);
            case CompareOperator.IsNotEmpty:
                return EmptyValueRules.IsNotEmpty(fieldExpr, field.Kind, field.CanBeRealNull);
            // Change tests read only the bitmap, never the field value.
            case CompareOperator.Changed:
                return EmitChanged(field);
            case CompareOperator.NotChanged:
                return $"(NOT {EmitChanged(field)})";
            case CompareOperator.Untouched:
                return EmitUntouched(field, fieldExpr);
            case CompareOperator.Touched:
                return EmitTouched(field, fieldExpr);
            case CompareOperator.Between:
            case CompareOperator.NotBetween:
            {
                // SQL BETWEEN is inclusive at both ends.
                Expect(leaf, 2);
                var lo = Value(leaf.Values[0], field, ctx);
                var hi = Value(leaf.Values[1], field, ctx);
                var between = $"({fieldExpr} BETWEEN {lo} AND {hi})";
                return leaf.Operator == CompareOperator.Between ? between : $"(NOT {between})";
            }
            case CompareOperator.InList:
            case CompareOperator.NotInList:
            {
                if (leaf.Values.Count == 0)
                    throw new RuleCompilationException($"'{field.DisplayName}' için liste boş olamaz.");
                var items = new List<string>(leaf.Values.Count);
                foreach (var v in leaf.Values)
                    items.Add(Value(v, field, ctx));
                var inList = $"({fieldExpr} IN ({string.Join(", ", items)}))";
                return leaf.Operator == CompareOperator.InList ? inList : $"(NOT {inList})";
            }
            case CompareOperator.Like:
            case CompareOperator.NotLike:
            {
                Expect(leaf, 1);
                var pattern = Value(leaf.Values[0], field, ctx);
                // Like is a prefix match: the value is followed by %, so a value AB matches any
                // text starting with AB.
                var like = $"({fieldExpr} LIKE {pattern} + N'%')";
                return leaf.Operator == CompareOperator.Like ? like : $"(NOT {like})";
            }
            case CompareOperator.Contains:
            case CompareOperator.NotContains:
            {
                Expect(leaf, 1);
                var needle = Value(leaf.Values[0], field, ctx);
                var contains = $"({fieldExpr} LIKE N'%' + {needle} + N'%')";
                return leaf.Operator == CompareOperator.Contains ? contains : $"(NOT {contains})";
            }
            case CompareOperator.LengthEquals:
            case CompareOperator.LengthAtLeast:
            case CompareOperator.LengthAtMost:
            {
                Expect(leaf, 1);
                if (field.Kind != ValueKind.Text)
                    throw new RuleCompilationException($"\"{field.DisplayName}\" bir metin alanı değil; karakter sayısı sorulamaz.");
                // The length is forced to a numeric literal even though the field itself is Text.
                var length = Value(leaf.Values[0], field, ctx, forceNumeric: true);
                var operation = leaf.Operator switch
                {
                    CompareOperator.LengthEquals => "=",
                    CompareOperator.LengthAtLeast => ">=",
                    _ => "<=",
                };
                // A NULL text counts as length 0 here, so LengthAtMost holds for it and
                // LengthAtLeast 1 does not.
                return $"(ISNULL(LEN({fieldExpr}), 0) {operation} {length})";
            }
            default:
            {
                Expect(leaf, 1);
                var value = Value(leaf.Values[0], field, ctx);
                var operation = leaf.Operator switch
                {
                    CompareOperator.Equals => "=",
                    CompareOperator.NotEquals => "<>",
                    CompareOperator.Greater => ">",
                    CompareOperator.GreaterOrEqual => ">=",
                    CompareOperator.Less => "<",
                    CompareOperator.LessOrEqual => "<=",
                    _ => throw new RuleCompilationException($"Bilinmeyen karşılaştırma: {leaf.Operator}"),
                };
                return $"({fieldExpr} {operation} {value})";
            }
        }
    }

    /// <summary>
    /// Byte i (zero-based) of the updated-columns bitmap holds bits for columns 8i+1..8i+8,
    /// so column 5 is SUBSTRING(bm,1,1) & 16.
    /// </summary>
    private static string EmitChanged(FieldInfo field)
    {
        // Only table columns have a bitmap position; computed fields, view fields and ordinals
        // below 1 are rejected.
        if (field.Source != FieldSource.Column || field.Ordinal is not { } ordinal || ordinal < 1)
            throw new RuleCompilationException($"\"{field.DisplayName}\" için değişiklik kontrolü yapılamaz — yalnızca tablo alanlarında kullanılabilir.");
        // For example, ordinal 10 gives byte 9/8+1 = 2 and bit 1 << (9 % 8) = 2.
        var bitmapByte = (ordinal - 1) / 8 + 1;
        var bit = 1 << (ordinal - 1) % 8;
        return $"((SUBSTRING({UpdatedColumnsParam}, {bitmapByte}, 1) & {bit}) = {bit})";
    }

    /// <summary>
    /// Operation code 1 counts as untouched when the field is empty, code 2 when its column bit is
    /// clear, and code 3 always.
    /// </summary>
    private static string EmitUntouched(FieldInfo field, string fieldExpr) =>
        $"((@Operation = 1 AND {EmptyValueRules.IsEmpty(fieldExpr, field.Kind, field.CanBeRealNull)})" +
        $" OR (@Operation = 2 AND NOT {EmitChanged(field)})" +
        " OR @Operation = 3)";

    /// <summary>
    /// Touched holds for code 1 when the field is filled and for code 2 when its bit is set; for
    /// any other code it is false.
    /// </summary>
    private static string EmitTouched(FieldInfo field, string fieldExpr) =>
        $"((@Operation = 1 AND {EmptyValueRules.IsNotEmpty(fieldExpr, field.Kind, field.CanBeRealNull)})" +
        $" OR (@Operation = 2 AND {EmitChanged(field)}))";


    /// <summary>
    /// Literals are formatted by the compared field's kind so both sides share a type; a field
    /// reference resolves the other field and records it as used.
    /// </summary>
    private string Value(ConditionValue value, FieldInfo field, Context ctx, bool forceNumeric = false)
    {
        switch (value)
        {
            case LiteralValue l:
                return SqlLiteral.For(l.Value, forceNumeric ? ValueKind.Number : field.Kind);
            case FieldValue f:
                var referenced = ctx.Table.Field(f.FieldKey);
                ctx.Used.Add(f.FieldKey);
                return Resolve(referenced, ctx);
            default:
                throw new RuleCompilationException($"Bilinmeyen değer tipi: {value.GetType().Name}");
        }
    }


    /// <summary>
    /// Columns become bracketed names and computed fields become their parenthesized expression.
    /// View columns become Xn.column, where calling ViewIndex also registers the view for the join.
    /// </summary>
    private static string Resolve(FieldInfo field, Context ctx) =>
        field.Source switch
        {
            FieldSource.Column => SqlLiteral.Identifier(field.SqlExpression),
            FieldSource.Computed => $"({field.SqlExpression})",
            FieldSource.ViewColumn when !string.IsNullOrWhiteSpace(field.ViewName) =>
                $"{ViewAlias}{ctx.ViewIndex(field.ViewName!)}.{SqlLiteral.Identifier(field.SqlExpression)}",
            FieldSource.ViewColumn =>
                throw new RuleCompilationException($"\"{field.DisplayName}\" alanının görünümü tanımsız."),
            _ => throw new RuleCompilationException($"Bilinmeyen alan kaynağı: {field.Source}"),
        };

    /// <summary>
    /// Guards the fixed Values indexing done by callers.
    /// </summary>
    private static void Expect(ConditionLeaf leaf, int count)
    {
        if (leaf.Values.Count != count)
            throw new RuleCompilationException($"'{leaf.Operator}' işleci {count} değer bekler, {leaf.Values.Count} verildi.");
    }

    /// <summary>
    /// Compiles the message template into a single nvarchar expression.
    /// NULL placeholder values render as empty text so the message never becomes NULL.
    /// </summary>
    private string CompileMessage(string template, Context ctx)
    {
        if (string.IsNullOrWhiteSpace(template))
            throw new RuleCompilationException("Mesaj şablonu boş olamaz.");

        var parts = new List<string>();
        var cursor = 0;
        var literal = new System.Text.StringBuilder();

        foreach (Match match in PlaceholderPattern.Matches(template))
        {
            // Text between placeholders is buffered and emitted as one literal, so adjacent
            // placeholders add no empty literal.
            literal.Append(template, cursor, match.Index - cursor);
            cursor = match.Index + match.Length;
            if (literal.Length > 0) { parts.Add(SqlLiteral.Text(literal.ToString())); literal.Clear(); }

            parts.Add(Placeholder(match.Groups[1].Value.Trim(), ctx));
        }

        literal.Append(template, cursor, template.Length - cursor);
        if (literal.Length > 0) parts.Add(SqlLiteral.Text(literal.ToString()));

        // Example: "Total {Amount} high" becomes N'Total ' + ISNULL(CAST(<Amount> AS
        // nvarchar(200)), N'') + N' high'; a lone part is returned without concatenation.
        return parts.Count == 1 ? parts[0] : string.Join(" + ", parts);
    }

    /// <summary>
    /// Matches one brace pair with no braces inside; unmatched braces stay in the literal text.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Builds "Name=value · Name=value" text over the first used keys in ordinal order, showing
    /// NULL as a dash and truncating the result to 2000 characters.
    /// </summary>
    private static string? CompileValueSnapshot(Context ctx)
    {
        var keys = ctx.Used.OrderBy(k => k, StringComparer.Ordinal).Take(SnapshotFieldLimit).ToList();
        if (keys.Count == 0) return null;
        var parts = new List<string>();
        foreach (var key in keys)
        {
            // Keys missing from the field dictionary are skipped, and the separator is placed only
            // before a non-first entry.
            if (!ctx.Table.Fields.TryGetValue(key, out var field)) continue;
            var expression = SnapshotValue(field, ctx);
            parts.Add(SqlLiteral.Text((parts.Count == 0 ? "" : " · ") + field.DisplayName + "="));
            parts.Add($"ISNULL({expression}, N'—')");
        }
        if (parts.Count == 0) return null;
        return $"LEFT({string.Join(" + ", parts)}, 2000)";
    }

    private static string SnapshotValue(FieldInfo field, Context ctx)
    {
        // Resolve calls Context.ViewIndex, which also registers the underlying view.
        var expression = Resolve(field, ctx);

        // A closed set of named values is written out in full.
        if (field.CodeList is { Count: > 0 } codes && codes.Count <= SnapshotCodeListLimit)
        {
            var arms = string.Join(" ", codes.Select(c =>
                $"WHEN {SqlLiteral.For(c.Key, field.Kind)} THEN {SqlLiteral.Text(c.Value)}"));
            // Values outside the code list fall back to their raw text.
            return $"CASE {expression} {arms} ELSE CAST({expression} AS nvarchar(80)) END";
        }

        // Style 120 renders dates as yyyy-mm-dd hh:mi:ss.
        return field.Kind == ValueKind.Date
            ? $"CONVERT(nvarchar(19), {expression}, 120)"
            : $"CAST({expression} AS nvarchar(80))";
    }

    private string Placeholder(string name, Context ctx)
    {
        // The name Etiket, in any casing, stands for the table's record label expression, wrapped
        // the same way as RecordLabelExpression; any other name is a field key.
        if (string.Equals(name, "Etiket", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(ctx.Table.RecordLabelExpression))
                throw new RuleCompilationException($"\"{ctx.Table.DisplayName}\" tablosu için kayıt etiketi tanımlı değil; mesajda {{Etiket}} kullanılamaz.");
            return $"ISNULL(CAST(({ctx.Table.RecordLabelExpression}) AS nvarchar(200)), N'')";
        }

        var field = ctx.Table.Field(name);
        ctx.Used.Add(name);
        return $"ISNULL(CAST({Resolve(field, ctx)} AS nvarchar(200)), N'')";
    }

    /// <summary>
    /// Per-call state shared by every emit step of one compilation.
    /// </summary>
    private sealed class Context
    {
        public TableInfo Table { get; }
        public HashSet<string> Used { get; } = new(StringComparer.Ordinal);
        public List<string> Views { get; } = [];

        public Context(TableInfo table) => Table = table;

        /// <summary>
        /// Lookup is case-insensitive and the first registration fixes the index, so view names
        /// differing only in case share one alias.
        /// </summary>
        public int ViewIndex(string viewName)
        {
            var index = Views.FindIndex(v => string.Equals(v, viewName, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) return index;
            Views.Add(viewName);
            return Views.Count - 1;
        }
    }
}
