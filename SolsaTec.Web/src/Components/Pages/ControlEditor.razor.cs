/*
 * Edits one control rule and its clauses for a chosen company and table. OnParametersSetAsync
 * resets every field, then loads companies, the stored rule if an Id is given, and Mikro users and
 * roles; TryAsync turns load failures into entries in Errors instead of exceptions. The page is
 * rendered by hand through small fragment helpers, and every toolbar action except field picking
 * runs through RunAsync, which sets Busy to disable the buttons and shows any exception text.
 * Validate, script and save all start with BuildRule, which turns the editor rows into a
 * ControlRule and marks unreadable rows in RowErrors. Changing the company or table clears all
 * rows and ignored fields, because rows refer to that table's fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Mikro.Catalog;
using SolsaTec.Web.Auth;
using SolsaTec.Web.Components.Shared;
using SolsaTec.Web.Licensing;
using SolsaTec.Web.Models;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Components.Pages;

/// <summary>
/// Kontrol düzenleyici. Yeni kontrolde şirket ve tablo seçilir; kayıtlı kontrol kuralıyla açılır.
/// Kapsam ve maddeler satır satır düzenlenir ve her işlemde <see cref="ConditionRows"/> ile koşul
/// gruplarına çevrilir.
/// </summary>
[Authorize]
[Route("/controls/new")]
[Route("/controls/{Id:guid}")]
public class ControlEditor : ComponentBase
{
    /// <summary>
    /// Null on the /controls/new route. On /controls/{Id} it holds the guid of the rule to load.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    [Inject] private ControlRuleService ControlRules { get; set; } = null!;
    [Inject] private MikroCompanyService Catalog { get; set; } = null!;
    [Inject] private MikroUserService MikroUsers { get; set; } = null!;
    [Inject] private LicenseManager License { get; set; } = null!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;
    [Inject] private IDialogService Dialog { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Lookup lists that feed the selectors. Each falls back to empty when its load fails, so
    /// rendering never meets null.
    /// </summary>
    private IReadOnlyList<MikroCompany> Companies = [];
    private IReadOnlyList<MikroTableSummary> Tables = [];
    private IReadOnlyList<FieldOption> Fields = [];
    /// <summary>
    /// Depends on CompanyCode, so it is loaded again whenever the company changes.
    /// </summary>
    private IReadOnlyList<MikroUser> Users = [];
    private IReadOnlyList<MikroRole> Roles = [];

    // Kayıtlı kontrol mü (silinebilir, lisans sınırına yeniden sorulmaz).
    private bool Stored;
    /// <summary>
    /// For a new control this is a fresh guid made once per parameter set. BuildRule reuses it for
    /// the rule and for every clause's ControlRuleId, so validating and then saving refer to the
    /// same id.
    /// </summary>
    private Guid RuleId;
    private string Name = "";
    private string? CompanyCode;
    private string? TableName;
    /// <summary>
    /// Scope rows are always combined with GroupOperator.All in BuildRule.
    /// </summary>
    private List<EditorRow> Scope = [];
    private List<Clause> Clauses = [];
    private UserScopeMode UserScope;
    /// <summary>
    /// Replaced as a whole by the multi-select's change callback rather than mutated.
    /// </summary>
    private IEnumerable<int> UserNumbers = [];
    private IEnumerable<int> RoleNumbers = [];
    /// <summary>
    /// Holds field keys, not display names. Written out as comma-separated text by Csv.
    /// </summary>
    private List<string> IgnoredFields = [];
    private bool IsActive;
    private bool AppliesWithoutMikroSession;
    private bool AppliesToSystemUser;

    /// <summary>
    /// Starts true so the first render shows the progress bar and disables every button until
    /// loading finishes.
    /// </summary>
    private bool Loading = true;
    private bool Busy;
    // Yükleme hataları (Mikro'ya ulaşılamaması gibi); son işlemin iletisi ayrı tutulur.
    private readonly List<string> Errors = [];
    /// <summary>
    /// Result of the last action, kept apart from Errors. RunAsync clears it when an action starts.
    /// </summary>
    private string? Message;
    private bool MessageBad;
    /// <summary>
    /// Keyed by row instance through ReferenceEqualityComparer, so an error stays with the exact
    /// row object it was raised for, whatever equality EditorRow defines.
    /// </summary>
    private readonly Dictionary<EditorRow, string> RowErrors = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by clause Id. Filled by validate and save, and emptied whenever BuildRule runs or the
    /// table changes, so results never outlive the rows they describe.
    /// </summary>
    private Dictionary<Guid, ClauseResult> Results = [];

    /// <summary>
    /// Runs again when the route parameter changes on the same component instance, so every field
    /// is reset before anything is loaded.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        Loading = true;
        Errors.Clear();
        RowErrors.Clear();
        Results = [];
        Message = null;
        // Assumed stored whenever an Id is given; LoadRuleAsync sets it back to false if no rule
        // with that Id exists.
        Stored = Id is not null;
        RuleId = Id ?? Guid.NewGuid();
        Name = "";
        CompanyCode = TableName = null;
        Tables = [];
        Fields = [];
        Scope = [];
        // A new control starts with exactly one empty clause.
        Clauses = [new Clause()];
        UserScope = UserScopeMode.Everyone;
        UserNumbers = RoleNumbers = [];
        IgnoredFields = [];
        IsActive = AppliesWithoutMikroSession = true;
        AppliesToSystemUser = false;
        // The finally clears Loading even if the database read in LoadRuleAsync throws, since that
        // read is not wrapped in TryAsync.
        try
        {
            Companies = await TryAsync("Şirketler okunamadı", () => Catalog.ListAsync()) ?? [];
            // Must run before the user list is loaded, because it sets CompanyCode, which
            // UsersAsync then takes. For a new control the users are read with a null company.
            if (Id is { } id) await LoadRuleAsync(id);
            Users = await TryAsync("Mikro kullanıcıları okunamadı", () => MikroUsers.UsersAsync(CompanyCode)) ?? [];
            Roles = await TryAsync("Mikro rolleri okunamadı", () => MikroUsers.RolesAsync()) ?? [];
        }
        finally
        {
            Loading = false;
        }
    }

    private async Task LoadRuleAsync(Guid id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // No tracking is needed because the context is disposed when the method returns; the
        // clauses are included in the same query.
        var rule = await db.ControlRules.AsNoTracking().Include(r => r.Clauses).FirstOrDefaultAsync(r => r.Id == id);
        if (rule is null)
        {
            Errors.Add("Kontrol bulunamadı.");
            // With Stored false the page acts as a new control: the selectors appear and saving
            // asks the license first. RuleId still holds the requested id.
            Stored = false;
            return;
        }

        Name = rule.Name;
        CompanyCode = rule.CompanyCode;
        TableName = rule.TableName;
        UserScope = rule.UserScope;
        // The CSV is split by ControlRuleService.Split and each part is parsed as an int. This
        // mirrors Csv, which joins the numbers with commas.
        UserNumbers = [.. ControlRuleService.Split(rule.UserNumbersCsv).Select(int.Parse)];
        RoleNumbers = [.. ControlRuleService.Split(rule.RoleNumbersCsv).Select(int.Parse)];
        IgnoredFields = [.. ControlRuleService.Split(rule.IgnoredFieldsCsv)];
        IsActive = rule.IsActive;
        AppliesWithoutMikroSession = rule.AppliesWithoutMikroSession;
        AppliesToSystemUser = rule.AppliesToSystemUser;

        // Alanlar okunamazsa satırlar yine gösterilir; kaydetmek için tablo okunabilmeli.
        var table = await TryAsync("Tablo okunamadı", () => Catalog.ReadTableAsync(rule.CompanyCode, rule.TableName));
        // Fields must be set before the rows are rebuilt. When the table cannot be read they are
        // empty, but FromGroup still runs.
        Fields = table is null ? [] : ConditionRows.Fields(table);
        Scope = ConditionRows.FromGroup(ControlRuleService.Deserialize(rule.ScopeJson), Fields);
        // SortOrder was written by BuildRule as the clause's position, so ordering by it restores
        // the order the user saw.
        Clauses = [.. rule.Clauses.OrderBy(c => c.SortOrder).Select(c =>
        {
            var group = ControlRuleService.Deserialize(c.AssertionJson);
            return new Clause
            {
                Id = c.Id,
                Operator = group?.Operator ?? GroupOperator.All,
                Rows = ConditionRows.FromGroup(group, Fields),
                Operations = c.Operations,
                Mode = c.Mode,
                Message = c.MessageTemplate,
            };
        })];
    }

    /// <summary>
    /// The toolbar and any messages always render. The form itself renders only after Loading is
    /// false, so it never shows half-reset state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, (Stored ? Name : "Yeni kontrol") + " — SolsaTec")));
        b.CloseComponent();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "fs-page");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "fs-toolbar");
        b.OpenElement(7, "h1");
        b.AddContent(8, Stored ? "Kontrolü düzenle" : "Yeni kontrol");
        b.CloseElement();
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "fs-toolbar-right");
        b.AddContent(11, Button("fs-btn", "Doğrula", ValidateAsync));
        b.AddContent(12, Button("fs-btn", "SQL betiği", ShowScriptAsync));
        // Save and Delete sit inside AuthorizeView. Delete is offered only for a stored control.
        b.AddContent(13, ManagerOnly(w =>
        {
            w.AddContent(0, Button("fs-btn primary", "Kaydet", SaveAsync));
            if (Stored)
                w.AddContent(1, Button("fs-btn", "Sil", DeleteAsync));
        }));
        // Goes back to the list without saving anything.
        b.AddContent(17, Button("fs-btn", "Listeye dön", () => { Nav.NavigateTo("/controls"); return Task.CompletedTask; }));
        b.CloseElement();
        b.CloseElement();

        // Each load error gets its own note, and all of them share one sequence number inside the
        // loop.
        foreach (var error in Errors)
            b.AddContent(18, Note(error, "warn"));
        if (Message != null)
            b.AddContent(19, Note(Message, MessageBad ? "bad" : "info"));

        if (Loading)
        {
            b.OpenComponent<MudProgressLinear>(20);
            b.AddComponentParameter(21, "Indeterminate", true);
            b.AddComponentParameter(22, "Color", Color.Primary);
            b.CloseComponent();
        }
        else
        {
            b.AddContent(23, (RenderFragment)RenderGeneral);
            // Scope rows are always edited with update mode on. Clause rows follow their clause's
            // Update flag instead.
            b.AddContent(24, Card("Kapsam", "Kontrol yalnız bu koşulların hepsine uyan kayıtlarda çalışır; koşul yoksa her kayıtta.",
                Rows(Scope, isUpdate: true)));
            for (var i = 0; i < Clauses.Count; i++)
                b.AddContent(25, RenderClause(Clauses[i], i));
            // The new clause gets the Clause defaults, so its operations start as Insert and
            // Update.
            b.AddContent(26, ManagerOnly(w => w.AddContent(0, Button("fs-btn", "Madde ekle", () => { Clauses.Add(new Clause()); return Task.CompletedTask; }))));
            b.AddContent(27, (RenderFragment)RenderUsers);
            b.AddContent(28, (RenderFragment)RenderIgnored);
        }

        b.CloseElement();
    }

    private void RenderGeneral(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.AddContent(2, TextField("Kontrol adı", Name, v => Name = v ?? ""));
        // A stored rule shows its company and table as plain text, because its rows were written
        // against that table's fields.
        if (Stored)
        {
            // Kayıtlı kontrolün şirketi ve tablosu değişmez; satırlar o tablonun alanlarına yazıldı.
            b.OpenElement(3, "p");
            // Falls back to the raw code when the company is missing from Companies, for example
            // when the company list failed to load.
            b.AddContent(4, "Şirket: " + (Companies.FirstOrDefault(c => c.Code == CompanyCode)?.Label ?? CompanyCode));
            b.AddContent(5, " · Tablo: " + TableName);
            b.CloseElement();
        }
        else
        {
            // Uses the Func overload of Select, so the async company handler is awaited by the
            // event callback.
            b.AddContent(6, Select("Şirket", CompanyCode, Companies.Select(c => ((string?)c.Code, c.Label)), CompanySelectedAsync));
            b.AddContent(7, Select("Tablo", TableName,
                Tables.Select(t => ((string?)t.Name, t.IsCurated ? $"{t.DisplayName} ({t.Name})" : t.Name)), TableSelectedAsync));
        }
        b.AddContent(8, CheckBox("Çalışsın", IsActive, v => IsActive = v));
        b.AddContent(9, CheckBox("Mikro oturumu olmadan yapılan değişikliklere de uygulansın", AppliesWithoutMikroSession, v => AppliesWithoutMikroSession = v));
        b.AddContent(10, CheckBox("Sistem kullanıcısına da uygulansın", AppliesToSystemUser, v => AppliesToSystemUser = v));
        b.CloseElement();
    }

    private RenderFragment RenderClause(Clause clause, int index) => b =>
    {
        b.OpenElement(0, "div");
        // Keyed by clause instance, so removing a middle clause keeps each remaining card's child
        // components with their own clause instead of shifting them by position.
        b.SetKey(clause);
        b.AddAttribute(1, "class", "fs-card");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "fs-sec-head");
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "fs-sec-title");
        b.AddContent(6, $"Madde {index + 1}");
        b.CloseElement();
        // The remove button appears only when more than one clause exists, so the editor always
        // keeps at least one clause.
        if (Clauses.Count > 1)
            b.AddContent(7, Button("fs-btn small", "Maddeyi kaldır", () => { Clauses.Remove(clause); return Task.CompletedTask; }));
        b.CloseElement();

        b.AddContent(8, Select("Koşullar", clause.Operator,
            [(GroupOperator.All, "Hepsi"), (GroupOperator.Any, "Herhangi biri")], v => clause.Operator = v));
        b.AddContent(9, Select("Kural", clause.Mode,
            [(AssertionMode.MustHold, "Koşul sağlanmalı"), (AssertionMode.MustNotHold, "Koşul sağlanmamalı")], v => clause.Mode = v));
        // Each checkbox sets or clears one bit of the clause's operations through Flag.
        b.AddContent(10, CheckBox("Eklemede", clause.Operations.HasFlag(RuleOperations.Insert), v => clause.Operations = Flag(clause.Operations, RuleOperations.Insert, v)));
        b.AddContent(11, CheckBox("Güncellemede", clause.Operations.HasFlag(RuleOperations.Update), v => clause.Operations = Flag(clause.Operations, RuleOperations.Update, v)));
        b.AddContent(12, CheckBox("Silmede", clause.Operations.HasFlag(RuleOperations.Delete), v => clause.Operations = Flag(clause.Operations, RuleOperations.Delete, v)));
        // The rows switch to update mode only while this clause applies to updates.
        b.AddContent(13, Rows(clause.Rows, clause.Operations.HasFlag(RuleOperations.Update)));
        b.AddContent(14, TextField("Engelleme iletisi", clause.Message, v => clause.Message = v ?? ""));

        // A result stays visible until the next BuildRule or table change clears Results.
        if (Results.TryGetValue(clause.Id, out var result))
            b.AddContent(15, Note(result.Success ? $"Doğrulandı ({result.ElapsedMs} ms)" : result.Error ?? "Doğrulanamadı.",
                result.Success ? "info" : "bad"));
        b.CloseElement();
    };

    private void RenderUsers(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.AddContent(2, Select("Kimlere uygulanır", UserScope,
        [
            (UserScopeMode.Everyone, "Herkese"),
            (UserScopeMode.OnlySelected, "Yalnız seçilenlere"),
            (UserScopeMode.ExceptSelected, "Seçilenler dışındaki herkese"),
        ], v => UserScope = v));
        // The user and role pickers are hidden for Everyone, but earlier selections stay in state
        // and BuildRule still writes them out.
        if (UserScope != UserScopeMode.Everyone)
        {
            b.AddContent(3, MultiSelect("Kullanıcılar", UserNumbers, Users.Select(u => (u.No, u.Label)), v => UserNumbers = v));
            b.AddContent(4, MultiSelect("Roller", RoleNumbers, Roles.Select(r => (r.No, r.Name)), v => RoleNumbers = v));
        }
        b.CloseElement();
    }

    private void RenderIgnored(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.AddMarkupContent(2, "<div class=\"fs-sec-head\"><span class=\"fs-sec-title\">Güncellemede yok sayılan alanlar</span> <span class=\"fs-hint\">Yalnız bu alanları değiştiren güncellemede kontrol çalışmaz.</span></div>");
        foreach (var key in IgnoredFields)
        {
            b.OpenElement(3, "span");
            b.AddAttribute(4, "class", "fs-filterchip");
            // Shows the field's name when the key is among the current Fields, and the raw key
            // otherwise.
            b.AddContent(5, Fields.FirstOrDefault(f => f.Key == key)?.Name ?? key);
            b.OpenElement(6, "button");
            b.AddAttribute(7, "type", "button");
            b.AddAttribute(8, "title", "Kaldır");
            b.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IgnoredFields.Remove(key)));
            b.AddContent(10, "×");
            b.CloseElement();
            b.CloseElement();
        }
        b.AddContent(11, Button("fs-btn small", "Alan seç", PickIgnoredAsync));
        b.CloseElement();
    }

    /// <summary>
    /// The fragment closes over the list it was given, Scope or a clause's Rows, so Add and Remove
    /// change the same list that BuildRule later reads.
    /// </summary>
    private RenderFragment Rows(List<EditorRow> rows, bool isUpdate) => b =>
    {
        foreach (var row in rows)
        {
            b.OpenComponent<ConditionRowEditor>(0);
            // Keyed by row instance, so removing one row does not hand its editor state to the row
            // after it.
            b.SetKey(row);
            b.AddComponentParameter(1, "Row", row);
            b.AddComponentParameter(2, "Fields", Fields);
            b.AddComponentParameter(3, "TableName", TableName ?? "");
            b.AddComponentParameter(4, "IsUpdate", isUpdate);
            // Removing a row also drops its error, so the error dictionary never keeps a removed
            // row.
            b.AddComponentParameter(5, "Remove", EventCallback.Factory.Create(this, () => { rows.Remove(row); RowErrors.Remove(row); }));
            // Düzenlenen satırın eski iletisi kalkar; bir sonraki işlemde yeniden denetlenir.
            b.AddComponentParameter(6, "Changed", EventCallback.Factory.Create(this, () => { RowErrors.Remove(row); }));
            b.CloseComponent();
            if (RowErrors.TryGetValue(row, out var error))
                b.AddContent(7, Note(error, "bad"));
        }
        // Adds an empty row to the same list the fragment renders.
        b.AddContent(8, Button("fs-btn small", "Koşul ekle", () => { rows.Add(new EditorRow()); return Task.CompletedTask; }));
    };

    private static RenderFragment Card(string title, string hint, RenderFragment content) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "fs-sec-head");
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "fs-sec-title");
        b.AddContent(6, title);
        b.CloseElement();
        b.AddContent(7, " ");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "fs-hint");
        b.AddContent(10, hint);
        b.CloseElement();
        b.CloseElement();
        b.AddContent(11, content);
        b.CloseElement();
    };

    // Yazma işlemleri, öbür sayfalardaki gibi yalnız yöneticiye gösterilir.
    private static RenderFragment ManagerOnly(RenderFragment content) => b =>
    {
        // Content appears only for users for whom the Manager role check passes; the
        // authentication state passed to the child content is not used.
        b.OpenComponent<AuthorizeView>(0);
        b.AddComponentParameter(1, "Roles", AppRoles.Manager);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment<AuthenticationState>)(_ => content));
        b.CloseComponent();
    };

    private static RenderFragment Note(string text, string kind) => b =>
    {
        b.OpenElement(0, "div");
        // The kind becomes a second CSS class; this file passes warn, bad or info.
        b.AddAttribute(1, "class", "fs-note " + kind);
        b.OpenElement(2, "span");
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseElement();
    };

    // Each helper returns a fragment, so AddContent gives it its own region and sequence numbers.
    private RenderFragment Button(string css, string text, Func<Task> onClick) => b =>
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", css);
        // Disabled while an action or the initial load is running, so two RunAsync actions cannot
        // overlap from these buttons.
        b.AddAttribute(3, "disabled", Busy || Loading);
        // Created with this component as receiver, so the component re-renders after the handler
        // finishes.
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddContent(5, text);
        b.CloseElement();
    };

    private RenderFragment TextField(string label, string? value, Action<string?> set) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        // The setter only writes component state; the event callback then triggers the re-render.
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        b.CloseComponent();
    };

    private RenderFragment CheckBox(string label, bool value, Action<bool> set) => b =>
    {
        b.OpenComponent<MudCheckBox<bool>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, set));
        b.CloseComponent();
    };

    private RenderFragment Select<T>(string label, T value, IEnumerable<(T Value, string Text)> items, Func<T, Task> changed) => b =>
    {
        b.OpenComponent<MudSelect<T>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<T>(this, changed));
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var item in items)
            {
                list.OpenComponent<MudSelectItem<T>>(7);
                list.AddComponentParameter(8, "Value", item.Value);
                list.AddComponentParameter(9, "ChildContent", (RenderFragment)(t => t.AddContent(10, item.Text)));
                list.CloseComponent();
            }
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Adapts a synchronous setter to the async overload so both kinds of handler share one
    /// rendering path.
    /// </summary>
    private RenderFragment Select<T>(string label, T value, IEnumerable<(T Value, string Text)> items, Action<T> changed)
        => Select(label, value, items, v => { changed(v); return Task.CompletedTask; });

    private RenderFragment MultiSelect(string label, IEnumerable<int> values, IEnumerable<(int No, string Text)> items,
        Action<IEnumerable<int>> changed) => b =>
    {
        // Built again on every render from the current items; duplicate numbers among the items
        // would make ToDictionary throw.
        var texts = items.ToDictionary(i => i.No, i => i.Text);
        b.OpenComponent<MudSelect<int>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "MultiSelection", true);
        b.AddComponentParameter(3, "SelectedValues", values);
        // The spread copies the chosen values, so the stored selection is a separate collection
        // from the one the select passes in.
        b.AddComponentParameter(4, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<int>>(this, v => changed([.. v])));
        // A selected number missing from the items is shown as the number itself; for example,
        // user 42 with no entry shows as "42".
        b.AddComponentParameter(5, "ToStringFunc", new Func<int, string>(no => texts.GetValueOrDefault(no, no.ToString())));
        b.AddComponentParameter(6, "Variant", Variant.Outlined);
        b.AddComponentParameter(7, "Margin", Margin.Dense);
        b.AddComponentParameter(8, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var (no, text) in texts)
            {
                list.OpenComponent<MudSelectItem<int>>(9);
                list.AddComponentParameter(10, "Value", no);
                list.AddComponentParameter(11, "ChildContent", (RenderFragment)(t => t.AddContent(12, text)));
                list.CloseComponent();
            }
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Sets or clears one bit. For example, Insert|Update with the Update flag turned off gives
    /// Insert.
    /// </summary>
    private static RuleOperations Flag(RuleOperations operations, RuleOperations flag, bool on)
        => on ? operations | flag : operations & ~flag;

    /// <summary>
    /// Joins with commas and turns an empty result into null. For example, [3, 7] gives "3,7" and
    /// an empty selection gives null.
    /// </summary>
    private static string? Csv<T>(IEnumerable<T> values) => string.Join(",", values) is { Length: > 0 } csv ? csv : null;

    /// <summary>
    /// Every exception is caught and recorded as "what: message" in Errors. Because T is a
    /// reference type, a null return can only mean failure here.
    /// </summary>
    private async Task<T?> TryAsync<T>(string what, Func<Task<T>> load) where T : class
    {
        try
        {
            return await load();
        }
        catch (Exception ex)
        {
            Errors.Add($"{what}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Unlike a table change, this also clears Errors. Roles are not reloaded, because RolesAsync
    /// does not take a company.
    /// </summary>
    private async Task CompanySelectedAsync(string? code)
    {
        CompanyCode = code;
        Tables = [];
        Errors.Clear();
        // Runs before the null check, so choosing no company still clears the table, rows and
        // fields.
        await TableSelectedAsync(null);
        if (code is null) return;
        Tables = await TryAsync("Tablolar okunamadı", () => Catalog.ListTablesAsync(code)) ?? [];
        Users = await TryAsync("Mikro kullanıcıları okunamadı", () => MikroUsers.UsersAsync(code)) ?? [];
    }

    /// <summary>Tablo değişince satırların alanları geçersiz olur; satırlar ve yok sayılan alanlar boşalır.</summary>
    private async Task TableSelectedAsync(string? name)
    {
        // The clauses themselves stay, keeping their operations, mode and message; only their rows
        // are cleared.
        TableName = name;
        Fields = [];
        Scope.Clear();
        Clauses.ForEach(c => c.Rows.Clear());
        IgnoredFields.Clear();
        RowErrors.Clear();
        Results = [];
        // Without both a company and a table, the state stays cleared and nothing is read.
        if (name is null || CompanyCode is null) return;
        var table = await TryAsync("Tablo okunamadı", () => Catalog.ReadTableAsync(CompanyCode, name));
        Fields = table is null ? [] : ConditionRows.Fields(table);
    }

    /// <summary>
    /// Ekrandaki kontrolü kayda çevirir. Okunamayan satırlar iletileriyle işaretlenir ve null döner.
    /// </summary>
    private ControlRule? BuildRule()
    {
        // Old row errors and results are cleared first, so what is shown afterwards comes only
        // from this build.
        RowErrors.Clear();
        Results = [];
        if (CompanyCode is null || TableName is null) { Show("Şirket ve tablo seçin."); return null; }

        // ToGroup receives RowErrors, and the decision to return null is made only after every row
        // has been converted.
        var scope = ConditionRows.ToGroup(GroupOperator.All, Scope, Fields, RowErrors);
        var rule = new ControlRule
        {
            Id = RuleId,
            Name = Name.Trim(),
            CompanyCode = CompanyCode,
            TableName = TableName,
            ScopeJson = Scope.Count == 0 ? null : ControlRuleService.Serialize(scope),
            UserScope = UserScope,
            UserNumbersCsv = Csv(UserNumbers),
            RoleNumbersCsv = Csv(RoleNumbers),
            IgnoredFieldsCsv = Csv(IgnoredFields),
            IsActive = IsActive,
            AppliesWithoutMikroSession = AppliesWithoutMikroSession,
            AppliesToSystemUser = AppliesToSystemUser,
        };
        // Every clause is converted even after an earlier one has failed, so a single pass marks
        // every unreadable row. Each clause's SortOrder is its current position.
        for (var i = 0; i < Clauses.Count; i++)
            rule.Clauses.Add(new ControlRuleClause
            {
                Id = Clauses[i].Id,
                ControlRuleId = RuleId,
                SortOrder = i,
                Operations = Clauses[i].Operations,
                Mode = Clauses[i].Mode,
                MessageTemplate = Clauses[i].Message,
                AssertionJson = ControlRuleService.Serialize(ConditionRows.ToGroup(Clauses[i].Operator, Clauses[i].Rows, Fields, RowErrors)),
            });

        // Fails if any row in the scope or any clause produced an error.
        if (RowErrors.Count > 0) { Show("Bazı koşullar okunamadı; satırlardaki iletilere bakın."); return null; }
        return rule;
    }

    private Task ValidateAsync() => RunAsync(async () =>
    {
        if (BuildRule() is not { } rule) return;
        // Results are keyed by ClauseId so each clause card can find its own outcome. If the
        // service returns no results at all, All gives true and the success message is shown.
        Results = (await ControlRules.ValidateAsync(rule)).ToDictionary(r => r.ClauseId);
        var ok = Results.Values.All(r => r.Success);
        Show(ok ? "Bütün maddeler doğrulandı." : "Doğrulanamayan madde var.", bad: !ok);
    });

    private Task SaveAsync() => RunAsync(async () =>
    {
        // Yeni kontrol önce lisansa sorulur: sınır dolmuşsa ya da lisans yoksa kaydedilmez.
        if (!Stored)
        {
            // Only new controls ask the license; a rule that is already stored can be saved again
            // without this check.
            var (allowed, problem) = await License.CanAddControlAsync(CompanyCode ?? "");
            if (!allowed) { Show(problem ?? "Lisans yeni kontrole izin vermiyor."); return; }
        }
        if (BuildRule() is not { } rule) return;

        var result = await ControlRules.SaveAsync(rule);
        // After a save the page acts as a stored control: company and table become read-only,
        // Delete appears, and later saves skip the license check.
        Stored = true;
        Results = result.Clauses.ToDictionary(r => r.ClauseId);
        // Bozuk bir madde kuralı durdurur; servis de öyle kaydeder.
        if (!result.Success) IsActive = false;
        // The trigger note is added to either message when the service reports that it created
        // one.
        Show((result.Success ? "Kontrol kaydedildi." : "Kontrol kaydedildi, ama doğrulanamayan madde olduğu için durduruldu.")
             + (result.TriggerCreated ? " Tabloya kayıt izleyicisi kuruldu." : ""), bad: !result.Success);
    });

    private Task ShowScriptAsync() => RunAsync(async () =>
    {
        // The script is built from the rule as it stands on screen, without saving it.
        if (BuildRule() is not { } rule) return;
        var sql = await ControlRules.BuildScriptAsync(rule);
        await Dialog.ShowAsync<SqlDialog>("", new DialogParameters<SqlDialog>
        {
            { d => d.Sql, sql },
            { d => d.Title, rule.Name },
        }, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseOnEscapeKey = true });
    });

    private Task DeleteAsync() => RunAsync(async () =>
    {
        // The page navigates only after the delete completes. If it throws, RunAsync keeps the
        // page open and shows the message.
        await ControlRules.DeleteAsync(RuleId);
        Nav.NavigateTo("/controls");
    });

    /// <summary>
    /// Not routed through RunAsync, so Busy is not set while the dialog is open.
    /// </summary>
    private async Task PickIgnoredAsync()
    {
        var dialog = await Dialog.ShowAsync<FieldPickerDialog>("", new DialogParameters<FieldPickerDialog>
        {
            { d => d.Fields, ConditionRows.Ignorable(Fields) },
            { d => d.TableName, TableName ?? "" },
            { d => d.MultiSelect, true },
        }, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // Keys that are already in the list are skipped, and nothing changes when the dialog is
        // canceled.
        if (result is { Canceled: false, Data: IReadOnlyList<FieldOption> picked })
            IgnoredFields.AddRange(picked.Select(f => f.Key).Where(k => !IgnoredFields.Contains(k)));
    }

    /// <summary>Servis hatası iletisiyle gösterilir; işlem sürerken düğmeler kapalıdır.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        Busy = true;
        // Cleared at the start, so an earlier message never sits next to the new action's outcome.
        Message = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // A thrown exception is shown as a bad message instead of leaving the page.
            Show(ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Messages count as bad unless the caller passes false.
    /// </summary>
    private void Show(string text, bool bad = true)
    {
        Message = text;
        MessageBad = bad;
    }

    /// <summary>Ekrandaki bir madde: satırları, grup işleci, işlemleri, türü ve iletisi.</summary>
    private sealed class Clause
    {
        /// <summary>
        /// A new guid per editor clause. Loaded clauses replace it with their stored Id.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        /// <summary>
        /// Starts at the enum's default value, the same value used for a clause's default mode.
        /// </summary>
        public GroupOperator Operator { get; set; }
        public List<EditorRow> Rows { get; init; } = [];
        /// <summary>
        /// A new clause applies to inserts and updates but not to deletes.
        /// </summary>
        public RuleOperations Operations { get; set; } = RuleOperations.Insert | RuleOperations.Update;
        public AssertionMode Mode { get; set; }
        public string Message { get; set; } = "";
    }
}
