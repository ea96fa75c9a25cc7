/*
 * Compiles rules against a small hand-built table catalog and compares the SQL text verbatim, so
 * spacing and parentheses are part of the contract. The tests cover the violation predicate,
 * record label, message expression, user-scope predicate and the meaningful-change predicate that
 * reads an updated-columns bitmap. The shared Cari table, the Column helper and the Rule factory
 * let each test vary only what it checks. The final theory pins the exact messages for rules the
 * compiler refuses.
 */
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Compilation;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Tests.Domain;

public class RuleCompilerTests
{
    /// Cari tablosunun küçük bir kesiti: en yüksek sıra 10, yani güncellenen kolon maskesi iki bayt.
    internal static readonly TableInfo Cari = new()
    {
        Name = "CARI_HESAPLAR",
        DisplayName = "Cari Hesaplar",
        IdentityColumn = "cari_Guid",
        RecordLabelExpression = "cari_kod + N' ' + cari_unvan1",
        NoiseFields = new HashSet<string> { "cari_lastup_date" },
        Fields = new Dictionary<string, FieldInfo>
        {
            ["cari_kod"] = Column("cari_kod", "Cari Kodu", ValueKind.Text, 1),
            ["cari_tip"] = Column("cari_tip", "Cari Tipi", ValueKind.Number, 2) with
                { CodeList = new Dictionary<string, string> { ["0"] = "Alıcı", ["1"] = "Satıcı" } },
            ["cari_unvan1"] = Column("cari_unvan1", "Ünvan", ValueKind.Text, 3),
            ["cari_bakiye"] = Column("cari_bakiye", "Bakiye", ValueKind.Number, 5) with { CanBeRealNull = true },
            ["cari_lastup_date"] = Column("cari_lastup_date", "Son Güncelleme", ValueKind.Date, 10),
            ["cari_yas"] = new()
            {
                Key = "cari_yas", DisplayName = "Kart Yaşı", Kind = ValueKind.Number,
                Source = FieldSource.Computed, SqlExpression = "DATEDIFF(day, cari_create_date, GETDATE())",
            },
            ["depo_adi"] = new()
            {
                Key = "depo_adi", DisplayName = "Depo Adı", Kind = ValueKind.Text,
                Source = FieldSource.ViewColumn, SqlExpression = "Depo Adı", ViewName = "Quanolor_CARI_HESAPLAR",
            },
        },
    };

    /// <summary>
    /// Builds a table column whose SQL expression is its own key. The 1-based ordinal indexes the
    /// update bitmap at eight columns per byte: ordinal n lands in byte (n-1)/8+1 at bit 1 &lt;&lt;
    /// ((n-1)%8). For example, 5 gives byte 1, bit 16, and 10 gives byte 2, bit 2.
    /// </summary>
    static FieldInfo Column(string key, string name, ValueKind kind, int ordinal) => new()
    {
        Key = key, DisplayName = name, Kind = kind, Source = FieldSource.Column, SqlExpression = key, Ordinal = ordinal,
    };

    /// <summary>
    /// Defaults to an insert-only MustHold rule on CARI_HESAPLAR. The assertion goes through the
    /// null-forgiving operator so the empty-rule error case can pass null.
    /// </summary>
    internal static RuleDefinition Rule(ConditionGroup? assertion, ConditionGroup? scope = null,
        AssertionMode mode = AssertionMode.MustHold, RuleOperations ops = RuleOperations.Insert,
        string message = "Hata") => new()
    {
        Name = "Test", TableName = "CARI_HESAPLAR", Operations = ops,
        Scope = scope, Assertion = assertion!, Mode = mode, MessageTemplate = message,
    };

    /// <summary>
    /// Uses a fresh compiler each time against the shared catalog.
    /// </summary>
    static CompiledRule Compile(RuleDefinition rule) => new RuleCompiler().Compile(rule, Cari);

    [Fact]
    public void Scoped_MustHold_is_violated_when_scope_holds_and_assertion_does_not()
    {
        // A scoped MustHold rule compiles to the scope AND NOT the assertion. Text IsNotEmpty
        // becomes a comparison with N''.
        var compiled = Compile(Rule(
            ConditionGroup.All(ConditionLeaf.Of("cari_unvan1", CompareOperator.IsNotEmpty)),
            scope: ConditionGroup.All(ConditionLeaf.Of("cari_tip", CompareOperator.Equals, new LiteralValue(0)))));

        // Used field keys include scope fields as well as assertion fields and come out in
        // alphabetical order.
        Assert.Equal("(([cari_tip] = 0)) AND NOT (([cari_unvan1] <> N''))", compiled.ViolationPredicate);
        Assert.Equal(["cari_tip", "cari_unvan1"], compiled.UsedFieldKeys);
        // The rule reads no view column, sets no user scope and runs only on insert, so the join,
        // user-scope and change predicates are all null.
        Assert.Null(compiled.ExtensionJoin);
        Assert.Null(compiled.UserScopePredicate);
        Assert.Null(compiled.MeaningfulChangePredicate);
        // The record label is cast to nvarchar(200), and a null label becomes an empty string so
        // it can be concatenated.
        Assert.Equal("ISNULL(CAST((cari_kod + N' ' + cari_unvan1) AS nvarchar(200)), N'')", compiled.RecordLabelExpression);
    }

    [Fact]
    public void MustNotHold_is_violated_when_assertion_holds()
    {
        // With MustNotHold the violation predicate is the assertion itself, and an Any group joins
        // its leaves with OR.
        var compiled = Compile(Rule(
            ConditionGroup.Any(
                ConditionLeaf.Of("cari_bakiye", CompareOperator.Less, new LiteralValue(-1.5m)),
                ConditionLeaf.Of("cari_kod", CompareOperator.LengthAtMost, new LiteralValue(3)),
                ConditionLeaf.Of("cari_yas", CompareOperator.Between, new LiteralValue(1), new LiteralValue(30)),
                ConditionLeaf.Of("depo_adi", CompareOperator.Like, new LiteralValue("A'"))),
            mode: AssertionMode.MustNotHold));

        // The decimal keeps its sign and fraction. LengthAtMost wraps LEN in ISNULL, so a null
        // counts as length 0. The computed field is inlined in parentheses. Like doubles the quote
        // inside N'A''' and appends a % wildcard, which makes it a prefix match.
        Assert.Equal(
            "(([cari_bakiye] < -1.5) OR (ISNULL(LEN([cari_kod]), 0) <= 3)"
            + " OR ((DATEDIFF(day, cari_create_date, GETDATE())) BETWEEN 1 AND 30)"
            + " OR (X0.[Depo Adı] LIKE N'A''' + N'%'))",
            compiled.ViolationPredicate);
        Assert.Equal(["Quanolor_CARI_HESAPLAR"], compiled.ExtensionViews);
        // View fields are read through alias X0, joined to row alias R on the identity column. The
        // left outer join keeps rows that have no matching view row.
        Assert.Equal(" LEFT OUTER JOIN dbo.[Quanolor_CARI_HESAPLAR] X0 ON X0.[cari_Guid] = R.[cari_Guid]", compiled.ExtensionJoin);
    }

    [Fact]
    public void Message_template_fills_fields_and_record_label()
    {
        var compiled = Compile(Rule(
            ConditionGroup.All(ConditionLeaf.Of("cari_kod", CompareOperator.IsNotEmpty)),
            message: "{etiket} — {cari_unvan1}'in bakiyesi { cari_bakiye } {}"));

        // The record-label placeholder expands to the label expression, and each field placeholder
        // expands to the field cast the same way, with spaces inside the braces trimmed. Literal
        // text becomes N'' strings with quotes doubled, and an empty {} stays as text. The label
        // placeholder matches regardless of case, as {Etiket} in the next test shows.
        Assert.Equal(
            "ISNULL(CAST((cari_kod + N' ' + cari_unvan1) AS nvarchar(200)), N'') + N' — '"
            + " + ISNULL(CAST([cari_unvan1] AS nvarchar(200)), N'') + N'''in bakiyesi '"
            + " + ISNULL(CAST([cari_bakiye] AS nvarchar(200)), N'') + N' {}'",
            compiled.MessageExpression);
        // Fields named only in the message also count as used.
        Assert.Equal(["cari_bakiye", "cari_kod", "cari_unvan1"], compiled.UsedFieldKeys);
    }

    [Fact]
    public void Message_template_errors()
    {
        var all = ConditionGroup.All(ConditionLeaf.Of("cari_kod", CompareOperator.IsNotEmpty));
        // A copy of the table with no record label, so the label placeholder cannot be resolved.
        var noLabel = Cari with { RecordLabelExpression = null };

        var e1 = Assert.Throws<RuleCompilationException>(() => new RuleCompiler().Compile(Rule(all, message: "{Etiket} hatalı"), noLabel));
        Assert.Equal("\"Cari Hesaplar\" tablosu için kayıt etiketi tanımlı değil; mesajda {Etiket} kullanılamaz.", e1.Message);
        // A template of only whitespace is treated as empty.
        var e2 = Assert.Throws<RuleCompilationException>(() => Compile(Rule(all, message: "  ")));
        Assert.Equal("Mesaj şablonu boş olamaz.", e2.Message);
        // An unknown field in the message surfaces as a CatalogException, not a
        // RuleCompilationException.
        var e3 = Assert.Throws<CatalogException>(() => Compile(Rule(all, message: "{yok_alan}")));
        Assert.Equal("'yok_alan' alanı 'Cari Hesaplar' tablosunun kataloğunda bulunamadı.", e3.Message);
    }

    const string Members = "EXISTS (SELECT 1 FROM MikroDesktop.dbo.GRUP_KULLANICILARI G WHERE G.gk_userno = @UserNo AND G.gk_groupno IN (2, 7))";

    /// <summary>
    /// User numbers are de-duplicated and sorted, so 5, 3, 5 becomes IN (3, 5). ExceptSelected
    /// wraps the test in NOT, users and roles together are joined with OR, and Everyone yields no
    /// predicate even when users are given.
    /// </summary>
    [Theory]
    [InlineData(UserScopeMode.OnlySelected, new[] { 5, 3, 5 }, new int[0], "(@UserNo IN (3, 5))")]
    [InlineData(UserScopeMode.ExceptSelected, new int[0], new[] { 7, 2 }, "(NOT (" + Members + "))")]
    [InlineData(UserScopeMode.OnlySelected, new[] { 4 }, new[] { 2, 7 }, "(@UserNo IN (4) OR " + Members + ")")]
    [InlineData(UserScopeMode.Everyone, new[] { 4 }, new int[0], null)]
    public void User_scope_by_users_and_roles(UserScopeMode mode, int[] users, int[] roles, string? expected)
    {
        var rule = Rule(ConditionGroup.All(ConditionLeaf.Of("cari_kod", CompareOperator.IsNotEmpty))) with
            { UserScope = mode, UserNumbers = users, RoleNumbers = roles };

        Assert.Equal(expected, Compile(rule).UserScopePredicate);
    }

    [Theory]
    // Sıra 5: bayt 1, bit 16. Sıra 10: bayt 2, bit 2.
    [InlineData("cari_bakiye", CompareOperator.Untouched,
        "((@Operation = 1 AND ([cari_bakiye] IS NULL OR [cari_bakiye] = 0)) OR (@Operation = 2 AND NOT ((SUBSTRING(@UpdatedColumns, 1, 1) & 16) = 16)) OR @Operation = 3)")]
    [InlineData("cari_lastup_date", CompareOperator.Touched,
        "((@Operation = 1 AND ([cari_lastup_date] > '18991231')) OR (@Operation = 2 AND ((SUBSTRING(@UpdatedColumns, 2, 1) & 2) = 2)))")]
    [InlineData("cari_kod", CompareOperator.NotChanged, "(NOT ((SUBSTRING(@UpdatedColumns, 1, 1) & 1) = 1))")]
    public void Untouched_and_Touched_read_the_updated_columns_bitmap(string field, CompareOperator op, string expected)
    {
        // MustNotHold keeps the leaf as written, so the expected text only gains the group's outer
        // parentheses.
        var compiled = Compile(Rule(ConditionGroup.All(ConditionLeaf.Of(field, op)), mode: AssertionMode.MustNotHold));

        Assert.Equal("(" + expected + ")", compiled.ViolationPredicate);
    }

    /// <summary>
    /// The mask spans ordinals 1 to the highest, 10, including positions with no catalog field.
    /// That gives byte 1 a mask of 255 and byte 2 a mask of 3 (ordinals 9 and 10), and each ignored
    /// or noise ordinal then clears its bit. The predicate is null when nothing is masked out, or
    /// when the rule does not run on update.
    /// </summary>
    [Theory]
    // Gürültü (sıra 10) ve yok sayılan cari_kod (sıra 1) maskeden düşer: bayt 1 = 254, bayt 2 = 1.
    [InlineData("cari_unvan1", new[] { "cari_kod" }, RuleOperations.Update,
        "((SUBSTRING(@UpdatedColumns, 1, 1) & 254) <> 0 OR (SUBSTRING(@UpdatedColumns, 2, 1) & 1) <> 0)")]
    // Kuralın kendisi gürültü alanını okuyorsa onun değişikliği anlamlıdır.
    [InlineData("cari_lastup_date", new[] { "cari_kod" }, RuleOperations.Insert | RuleOperations.Update,
        "((SUBSTRING(@UpdatedColumns, 1, 1) & 254) <> 0 OR (SUBSTRING(@UpdatedColumns, 2, 1) & 3) <> 0)")]
    [InlineData("cari_lastup_date", new string[0], RuleOperations.Update, null)]
    [InlineData("cari_unvan1", new[] { "cari_kod" }, RuleOperations.Insert, null)]
    public void Meaningful_change_masks_out_ignored_and_noise_fields(string used, string[] ignored, RuleOperations ops, string? expected)
    {
        var rule = Rule(ConditionGroup.All(ConditionLeaf.Of(used, CompareOperator.IsNotEmpty)), ops: ops) with
            { IgnoredFieldsOnUpdate = ignored };

        Assert.Equal(expected, Compile(rule).MeaningfulChangePredicate);
    }

    // Kapsam varken boş şart hata değil, kapsamın kendisi engellenir; bu yüzden
    // "olması gereken bölümü boş olamaz" hatası Compile yolundan hiç atılmıyor.
    [Fact]
    public void Scope_without_assertion_blocks_the_scope()
    {
        // An empty All assertion under a scope yields the scope alone, so every row in scope is a
        // violation. The literal list compiles to IN (0, 1).
        var compiled = Compile(Rule(ConditionGroup.All(),
            scope: ConditionGroup.All(ConditionLeaf.Of("cari_tip", CompareOperator.InList, new LiteralValue(0), new LiteralValue(1)))));

        Assert.Equal("(([cari_tip] IN (0, 1)))", compiled.ViolationPredicate);
    }

    [Theory]
    [InlineData("empty", "Kural boş: ne kapsam ne şart var. Böyle bir kural tablodaki her işlemi durdururdu. En az birini doldurun.")]
    [InlineData("length", "\"Bakiye\" bir metin alanı değil; karakter sayısı sorulamaz.")]
    [InlineData("ignoredComputed", "\"Kart Yaşı\" yok sayılamaz — yalnızca tablo alanları için geçerlidir.")]
    [InlineData("emptyList", "'Cari Tipi' için liste boş olamaz.")]
    [InlineData("arity", "'Between' işleci 2 değer bekler, 1 verildi.")]
    [InlineData("noUsers", "Kişi kapsamı seçildi ama hiç grup veya kullanıcı belirtilmedi.")]
    [InlineData("touchedComputed", "\"Kart Yaşı\" için değişiklik kontrolü yapılamaz — yalnızca tablo alanlarında kullanılabilir.")]
    public void Compile_errors(string kind, string message)
    {
        // Each case breaks one thing: no scope and no assertion, a length test on a number,
        // ignoring a computed field, InList without values, a user scope without users or roles,
        // or Touched on a computed field. Any other kind falls to Between with a single value.
        var rule = kind switch
        {
            "empty" => Rule(null),
            "length" => Rule(ConditionGroup.All(ConditionLeaf.Of("cari_bakiye", CompareOperator.LengthEquals, new LiteralValue(3)))),
            "ignoredComputed" => Rule(ConditionGroup.All(ConditionLeaf.Of("cari_kod", CompareOperator.IsEmpty)), ops: RuleOperations.Update)
                with { IgnoredFieldsOnUpdate = ["cari_yas"] },
            "emptyList" => Rule(ConditionGroup.All(ConditionLeaf.Of("cari_tip", CompareOperator.InList))),
            "noUsers" => Rule(ConditionGroup.All(ConditionLeaf.Of("cari_kod", CompareOperator.IsEmpty))) with { UserScope = UserScopeMode.ExceptSelected },
            "touchedComputed" => Rule(ConditionGroup.All(ConditionLeaf.Of("cari_yas", CompareOperator.Touched))),
            _ => Rule(ConditionGroup.All(ConditionLeaf.Of("cari_bakiye", CompareOperator.Between, new LiteralValue(1)))),
        };

        var e = Assert.Throws<RuleCompilationException>(() => Compile(rule));
        Assert.Equal(message, e.Message);
    }
}
