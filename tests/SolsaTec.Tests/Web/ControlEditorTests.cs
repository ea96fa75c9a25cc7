/*
 * Renders the ControlEditor page and ConditionRowEditor with bUnit over the WebHost fixture's
 * services. It also tests ConditionRows, which turns editor rows into condition groups and back.
 * The page tests store a control with two clauses, open it as a manager or as a plain user, and
 * read inputs, notes and buttons; one of them tries to save a new control while the licence is
 * locked. The conversion tests use a five-field STOKLAR table to pin parse errors, blank values,
 * the JSON of a converted group and its round trip, case-insensitive key lookup, list checks and
 * which fields can be ignored.
 */
using Bunit;
using Bunit.TestDoubles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using SolsaTec.Domain.Catalog;
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Web.Components.Pages;
using SolsaTec.Web.Components.Shared;
using SolsaTec.Web.Models;

namespace SolsaTec.Tests.Web;

/// The editor page over the program's own services (SQLite app database, Mikro where nothing
/// listens, no licence), and the row conversion the page saves and opens through.
public class ControlEditorTests(WebHost host) : IClassFixture<WebHost>, IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own bUnit context and
    /// authorisation.
    /// </summary>
    private readonly BunitContext _bunit = new();
    /// <summary>
    /// Assigned in InitializeAsync and kept as a field so a test can change roles before rendering.
    /// </summary>
    private BunitAuthorizationContext _auth = null!;

    public Task InitializeAsync()
    {
        _bunit.Services.AddMudServices();
        // Anything not registered here, such as the program's services, is resolved from the
        // host's provider. MudBlazor's services are registered first, so they are the ones bound
        // to bUnit's JS runtime.
        _bunit.Services.AddFallbackServiceProvider(host.Services);
        // Loose mode makes unplanned JS calls return defaults instead of failing the render.
        _bunit.JSInterop.Mode = JSRuntimeMode.Loose;
        _auth = _bunit.AddAuthorization();
        // Every test starts signed in as a manager; a test that needs a lower level calls
        // _auth.SetRoles before Open.
        _auth.SetAuthorized("yonetici");
        _auth.SetRoles("Manager");
        return Task.CompletedTask;
    }

    // MudBlazor's services dispose only asynchronously.
    public async Task DisposeAsync() => await _bunit.DisposeAsync();

    private IRenderedComponent<ControlEditor> Open(Guid? id)
    {
        // The popover provider is rendered first so that the page's popover-based inputs have a
        // host.
        _bunit.Render<MudPopoverProvider>();
        // A null Id opens the editor for a new control.
        var cut = _bunit.Render<ControlEditor>(p => p.Add(c => c.Id, id));
        // Loading ends once every Mikro call has failed (Connect Timeout=1).
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".mud-progress-linear")), TimeSpan.FromSeconds(60));
        return cut;
    }

    private async Task<ControlRule> StoreAsync()
    {
        var rule = new ControlRule
        {
            Name = "Cari unvanı", CompanyCode = "01", TableName = "CARI_HESAPLAR",
            ScopeJson = ControlRuleService.Serialize(ConditionGroup.All(ConditionLeaf.Of("cari_kod", CompareOperator.IsNotEmpty))),
        };
        // Adds two clauses with sort orders 0 and 1. They share the same assertion and differ only
        // in their messages, which are what the opening test looks for.
        foreach (var (message, order) in new[] { ("Unvan boş olamaz", 0), ("Vergi no eksik", 1) })
            rule.Clauses.Add(new ControlRuleClause
            {
                SortOrder = order, MessageTemplate = message,
                AssertionJson = ControlRuleService.Serialize(ConditionGroup.All(ConditionLeaf.Of("cari_unvan1", CompareOperator.IsNotEmpty))),
            });
        // The rule is saved and its context disposed before the caller opens the page, so the page
        // reads the rule through its own context.
        await using (var db = host.Db())
        {
            db.ControlRules.Add(rule);
            await db.SaveChangesAsync();
        }
        return rule;
    }

    [Fact]
    public async Task Opening_a_stored_control_shows_its_name_clause_messages_and_the_mikro_error()
    {
        var cut = Open((await StoreAsync()).Id);

        var inputs = cut.FindAll("input").Select(i => i.GetAttribute("value")).ToList();
        Assert.Contains("Cari unvanı", inputs);
        Assert.Contains("Unvan boş olamaz", inputs);
        Assert.Contains("Vergi no eksik", inputs);
        // The Mikro server does not answer, so the table read fails. The page still shows the
        // stored data and puts the error under .fs-note.warn.
        Assert.Contains(cut.FindAll(".fs-note.warn"), n => n.TextContent.StartsWith("Tablo okunamadı: "));
    }

    [Fact]
    public async Task A_new_control_is_refused_with_the_licence_message_while_the_licence_is_locked()
    {
        await using var db = host.Db();
        // Counting before and after means rules stored by other tests in the shared fixture
        // database do not affect the check.
        var before = await db.ControlRules.CountAsync();
        var cut = Open(null);

        // Single throws if no button reads exactly "Kaydet", or if more than one does.
        cut.FindAll("button").Single(b => b.TextContent == "Kaydet").Click();

        cut.WaitForAssertion(() => Assert.Contains("Lisans geçerli değil; yeni kontrol tanımlanamaz.",
            cut.Find(".fs-note.bad").TextContent), TimeSpan.FromSeconds(30));
        // The count is unchanged, so the refusal happened before anything was written.
        Assert.Equal(before, await db.ControlRules.CountAsync());
    }

    [Fact]
    public async Task A_user_below_manager_views_a_control_without_save_delete_or_new_clause()
    {
        // Set before Open so that the first render already sees the User role.
        _auth.SetRoles("User");
        var cut = Open((await StoreAsync()).Id);

        var buttons = cut.FindAll("button").Select(b => b.TextContent).ToList();
        // The validate button is still offered, which shows the page rendered its actions and only
        // the manager ones were left out.
        Assert.Contains("Doğrula", buttons);
        Assert.DoesNotContain("Kaydet", buttons);
        Assert.DoesNotContain("Sil", buttons);
        Assert.DoesNotContain("Madde ekle", buttons);
    }

    /// <summary>
    /// Covers each FieldSource: three columns (text, number and date), a computed field and a view
    /// column. The conversion tests and the Ignorable test all use it.
    /// </summary>
    private static readonly IReadOnlyList<FieldOption> Fields = ConditionRows.Fields(new TableInfo
    {
        Name = "STOKLAR", DisplayName = "Stoklar", IdentityColumn = "sto_Guid",
        Fields = new Dictionary<string, FieldInfo>
        {
            ["sto_kod"] = new() { Key = "sto_kod", DisplayName = "Kod", Kind = ValueKind.Text, Source = FieldSource.Column, SqlExpression = "sto_kod" },
            ["sto_fiyat"] = new() { Key = "sto_fiyat", DisplayName = "Fiyat", Kind = ValueKind.Number, Source = FieldSource.Column, SqlExpression = "sto_fiyat" },
            ["sto_tarih"] = new() { Key = "sto_tarih", DisplayName = "Tarih", Kind = ValueKind.Date, Source = FieldSource.Column, SqlExpression = "sto_tarih" },
            ["sto_bakiye"] = new() { Key = "sto_bakiye", DisplayName = "Bakiye", Kind = ValueKind.Number, Source = FieldSource.Computed, SqlExpression = "0" },
            ["sto_depo"] = new() { Key = "sto_depo", DisplayName = "Depo", Kind = ValueKind.Number, Source = FieldSource.ViewColumn, SqlExpression = "X.depo", ViewName = "V_DEPO" },
        },
    });

    /// <summary>
    /// Each case gives text that the field's parser rejects. "1,500.23" is rejected for a number
    /// and "31.02.2024" is a date that does not exist. "üç" is rejected because LengthAtLeast takes
    /// a number even on a text field, which is why numeric is true in that case.
    /// </summary>
    [Theory]
    [InlineData("sto_fiyat", CompareOperator.Equals, "1,500.23", false)]
    [InlineData("sto_tarih", CompareOperator.Greater, "31.02.2024", false)]
    [InlineData("sto_kod", CompareOperator.LengthAtLeast, "üç", true)]
    public void A_value_that_does_not_parse_for_its_field_gives_the_parsers_message(string key, CompareOperator op, string text, bool numeric)
    {
        var row = new EditorRow { FieldKey = key, Operator = op, Value1 = text };
        var errors = new Dictionary<EditorRow, string>();

        var group = ConditionRows.ToGroup(GroupOperator.All, [row], Fields, errors);

        Assert.Empty(group.Children);
        // The row's error must equal the parser's own message for the same text, field and numeric
        // flag.
        Assert.Equal(FieldValueParser.Parse(text, Fields.Single(f => f.Key == key).Alan, numeric).Error, errors[row]);
    }

    [Fact]
    public void Rows_become_the_json_of_the_equivalent_group_and_read_back_into_the_same_rows()
    {
        // One row per value shape: a range, a comma-separated list, a day.month.year date, a
        // numeric length and an operator that takes no value.
        List<EditorRow> rows =
        [
            new() { FieldKey = "sto_fiyat", Operator = CompareOperator.Between, Value1 = "10", Value2 = "1500,23" },
            new() { FieldKey = "sto_kod", Operator = CompareOperator.InList, List = "A, B" },
            new() { FieldKey = "sto_tarih", Operator = CompareOperator.Equals, Value1 = "05.03.2024" },
            new() { FieldKey = "sto_kod", Operator = CompareOperator.LengthAtLeast, Value1 = "3" },
            new() { FieldKey = "sto_kod", Operator = CompareOperator.IsNotEmpty },
        ];
        var errors = new Dictionary<EditorRow, string>();

        // As the expected JSON shows, "10" and "1500,23" become 10m and 1500.23m, "A, B" becomes
        // two trimmed literals, "05.03.2024" becomes 5 March 2024 and "3" becomes 3m.
        var json = ControlRuleService.Serialize(ConditionRows.ToGroup(GroupOperator.Any, rows, Fields, errors));

        Assert.Empty(errors);
        Assert.Equal(ControlRuleService.Serialize(ConditionGroup.Any(
            ConditionLeaf.Of("sto_fiyat", CompareOperator.Between, new LiteralValue(10m), new LiteralValue(1500.23m)),
            ConditionLeaf.Of("sto_kod", CompareOperator.InList, new LiteralValue("A"), new LiteralValue("B")),
            ConditionLeaf.Of("sto_tarih", CompareOperator.Equals, new LiteralValue(new DateTime(2024, 3, 5))),
            ConditionLeaf.Of("sto_kod", CompareOperator.LengthAtLeast, new LiteralValue(3m)),
            ConditionLeaf.Of("sto_kod", CompareOperator.IsNotEmpty))), json);
        // Reading the JSON back must rebuild the rows exactly, including the original text such as
        // "1500,23", so a saved control opens as it was entered.
        Assert.Equivalent(rows, ConditionRows.FromGroup(ControlRuleService.Deserialize(json), Fields), strict: true);
    }

    [Fact]
    public void A_blank_value_where_the_operator_needs_one_is_a_row_error_and_no_condition()
    {
        EditorRow equals = new() { FieldKey = "sto_kod", Operator = CompareOperator.Equals, Value1 = "" };
        // A whitespace-only second value counts as blank, just like the empty first value.
        EditorRow between = new() { FieldKey = "sto_fiyat", Operator = CompareOperator.Between, Value1 = "10", Value2 = " " };
        var errors = new Dictionary<EditorRow, string>();

        var group = ConditionRows.ToGroup(GroupOperator.All, [equals, between], Fields, errors);

        // Rows with errors add no condition, so the group ends up with no children.
        Assert.Empty(group.Children);
        Assert.Equal("Bir değer girin.", errors[equals]);
        Assert.Equal("Bir değer girin.", errors[between]);
    }

    [Fact]
    public void A_stored_key_in_other_case_opens_on_the_tables_field_and_saves_with_its_spelling()
    {
        var fields = ConditionRows.Fields(new TableInfo
        {
            Name = "PERSONELLER", DisplayName = "Personeller", IdentityColumn = "Per_Guid",
            Fields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase)
            {
                ["Per_TCKimlikNo"] = new() { Key = "Per_TCKimlikNo", DisplayName = "TC kimlik no", Kind = ValueKind.Text, Source = FieldSource.Column, SqlExpression = "Per_TCKimlikNo" },
            },
        });

        // The stored key differs from the table's key only in the case of "CK".
        var row = Assert.Single(ConditionRows.FromGroup(ConditionGroup.All(ConditionLeaf.Of("Per_TcKimlikNo", CompareOperator.IsNotEmpty)), fields));
        _bunit.Render<MudPopoverProvider>();
        var editor = _bunit.Render<ConditionRowEditor>(p => p
            .Add(c => c.Row, row).Add(c => c.Fields, fields).Add(c => c.TableName, "PERSONELLER"));
        var errors = new Dictionary<EditorRow, string>();

        Assert.Equal("TC kimlik no", editor.Find(".fs-cond-name").TextContent);
        // Saving writes the table's spelling of the key, not the stored one.
        Assert.Equal("Per_TCKimlikNo", ((ConditionLeaf)ConditionRows.ToGroup(GroupOperator.All, [row], fields, errors).Children.Single()).FieldKey);
        Assert.Empty(errors);
    }

    [Fact]
    public void A_typed_list_is_checked_value_by_value_and_a_coded_field_picks_several_values()
    {
        // A coded field built from the first field's Alan with its key replaced. Its two codes
        // make the editor offer a multi-select instead of a free-text list.
        var coded = new FieldOption
        {
            Key = "sto_cins", Name = "Cins", TipAdi = "liste", Alan = Fields[0].Alan with { Key = "sto_cins" },
            CodeList = [new("0", "Ticari"), new("1", "Hammadde")],
        };
        EditorRow prices = new() { FieldKey = "sto_fiyat", Operator = CompareOperator.InList, List = "10, 20, 30" };
        EditorRow kinds = new() { FieldKey = "sto_cins", Operator = CompareOperator.InList, List = "0, 1" };
        _bunit.Render<MudPopoverProvider>();

        var list = _bunit.Render<ConditionRowEditor>(p => p.Add(c => c.Row, prices).Add(c => c.Fields, Fields));
        Assert.Empty(list.FindAll(".mud-input-error"));
        // Changing List and rendering again re-runs the check; "on" is not a number, so an input
        // error appears.
        prices.List = "10, on";
        list.Render();
        Assert.NotEmpty(list.FindAll(".mud-input-error"));

        var select = _bunit.Render<ConditionRowEditor>(p => p.Add(c => c.Row, kinds).Add(c => c.Fields, [.. Fields, coded]));
        // The select shows the chosen codes joined as "0, 1", matching the row's text.
        Assert.Equal("0, 1", select.Find(".fs-cond-value input").GetAttribute("value"));
    }

    /// <summary>
    /// The computed sto_bakiye and the view column sto_depo are left out, and the remaining fields
    /// keep their declared order.
    /// </summary>
    [Fact]
    public void Only_the_tables_own_columns_are_offered_as_ignored_fields() =>
        Assert.Equal(["sto_kod", "sto_fiyat", "sto_tarih"], ConditionRows.Ignorable(Fields).Select(f => f.Key));
}
