using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using SolsaTec.Web.Auth;
using SolsaTec.Web.Services;

namespace SolsaTec.Web.Components.Pages;

[Authorize(Roles = AppRoles.Admin)]
[Route("/users")]
public class Users : ComponentBase
{
    /// <summary>
    /// This instance is used only to read LdapMode while rendering; every list and save call
    /// resolves its own UserAdminService from a new scope.
    /// </summary>
    [Inject] private UserAdminService UserAdmin { get; set; } = default!;
    // Sayfa bağlantı boyunca açık kalır; her işlem kaydın son hâlini görmek için kendi kapsamında çalışır.
    [Inject] private IServiceScopeFactory Scopes { get; set; } = default!;
    [Inject] private ClientClock Clock { get; set; } = default!;

    private IReadOnlyList<UserRow> Rows = [];
    /// <summary>
    /// Starts true so the first render shows the progress bar instead of "no users yet" before
    /// LoadAsync finishes.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// While true, every button on the page is disabled, so a second action cannot start before
    /// RunAsync ends.
    /// </summary>
    private bool Busy;

    // Form: açık değilse gizli; EditingId null ise yeni kullanıcı.
    private bool FormOpen;
    private Guid? EditingId;
    private string UserName = "";
    private string DisplayName = "";
    private string? Email;
    private string Level = AppRoles.User;
    private bool IsActive = true;
    private string? Password;

    // Son işlemin sonucu: servisin hata metni ya da başarı.
    private string? Message;
    private bool MessageBad;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Sequence numbers are fixed constants. Branches keep their own numbers so the diff can match
    /// elements across renders when Message, FormOpen or Loading change.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Kullanıcılar — SolsaTec")));
        b.CloseComponent();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "fs-page");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "fs-toolbar");
        b.AddMarkupContent(7, "<h1>Kullanıcılar</h1>");
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "fs-toolbar-right");
        b.OpenElement(10, "button");
        b.AddAttribute(11, "type", "button");
        b.AddAttribute(12, "class", "fs-btn primary");
        b.AddAttribute(13, "disabled", Busy);
        // Null means a blank form for a new user.
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(null)));
        b.AddContent(15, "Yeni kullanıcı");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (Message != null)
        {
            b.OpenElement(16, "div");
            b.AddAttribute(17, "class", "fs-note " + (MessageBad ? "bad" : "info"));
            b.OpenElement(18, "span");
            b.AddContent(19, Message);
            b.CloseElement();
            b.CloseElement();
        }

        if (FormOpen)
            RenderForm(b);

        if (Loading)
        {
            b.OpenComponent<MudProgressLinear>(20);
            b.AddComponentParameter(21, "Indeterminate", true);
            b.AddComponentParameter(22, "Color", Color.Primary);
            b.CloseComponent();
        }
        else
        {
            RenderList(b);
        }

        b.CloseElement();
    }

    private void RenderList(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.OpenElement(2, "table");
        b.AddAttribute(3, "class", "fs-table");
        // Seven header cells; the last one is empty and sits above the edit button column.
        b.AddMarkupContent(4, "<thead><tr><th>Kullanıcı adı</th><th>Ad</th><th>E-posta</th><th>Düzey</th><th>Durum</th><th>Son giriş</th><th></th></tr></thead>");
        b.OpenElement(5, "tbody");
        foreach (var row in Rows)
        {
            b.OpenElement(6, "tr");
            b.OpenElement(7, "td");
            b.AddAttribute(8, "class", "fs-mono");
            b.AddContent(9, row.UserName);
            b.CloseElement();
            b.OpenElement(10, "td");
            b.AddContent(11, row.DisplayName);
            b.CloseElement();
            b.OpenElement(12, "td");
            b.AddContent(13, string.IsNullOrEmpty(row.Email) ? "—" : row.Email);
            b.CloseElement();
            b.OpenElement(14, "td");
            b.AddContent(15, row.Level);
            b.CloseElement();
            b.OpenElement(16, "td");
            b.AddContent(17, row.IsActive ? "Aktif" : "Pasif");
            b.CloseElement();
            b.OpenElement(18, "td");
            // Times are converted with the client clock before formatting, e.g. "05.03.2024
            // 14:30". A user who has never logged in shows a dash.
            b.AddContent(19, row.LastLoginAt is { } at ? Clock.ToLocal(at).ToString("dd.MM.yyyy HH:mm") : "—");
            b.CloseElement();
            b.OpenElement(20, "td");
            b.OpenElement(21, "button");
            b.AddAttribute(22, "type", "button");
            b.AddAttribute(23, "class", "fs-btn small");
            b.AddAttribute(24, "disabled", Busy);
            // foreach gives each pass its own row variable, so every button opens the row it was
            // rendered with.
            b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(row)));
            b.AddContent(26, "Düzenle");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        if (Rows.Count == 0)
            b.AddMarkupContent(27, "<p class=\"dim\">Henüz kullanıcı yok.</p>");
        b.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fs-card");
        b.OpenElement(2, "strong");
        b.AddContent(3, EditingId is null ? "Yeni kullanıcı" : "Kullanıcıyı düzenle: " + UserName);
        b.CloseElement();

        // Kullanıcı adı yalnız oluştururken girilir; servis sonradan değiştirmez.
        b.AddContent(4, TextField("Kullanıcı adı", UserName, v => UserName = v ?? "", disabled: EditingId is not null));
        b.AddContent(5, TextField("Görünen ad", DisplayName, v => DisplayName = v ?? ""));
        b.AddContent(6, TextField("E-posta", Email, v => Email = v));

        b.OpenComponent<MudSelect<string>>(7);
        b.AddComponentParameter(8, "Label", "Düzey");
        b.AddComponentParameter(9, "Value", Level);
        b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Level = v));
        b.AddComponentParameter(11, "Variant", Variant.Outlined);
        b.AddComponentParameter(12, "Margin", Margin.Dense);
        b.AddComponentParameter(13, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var level in PermissionLevels.All)
            {
                items.OpenComponent<MudSelectItem<string>>(14);
                items.AddComponentParameter(15, "Value", level);
                items.CloseComponent();
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudCheckBox<bool>>(16);
        b.AddComponentParameter(17, "Label", "Aktif");
        b.AddComponentParameter(18, "Value", IsActive);
        b.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => IsActive = v));
        b.CloseComponent();

        // LDAP modunda parola dizinde; burada sorulmaz. Düzenlerken ayrı düğmeyle ayarlanır.
        if (!UserAdmin.LdapMode)
            b.AddContent(20, TextField(EditingId is null ? "Parola" : "Yeni parola", Password, v => Password = v, password: true));

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "fs-toolbar-right");
        b.AddContent(23, Button("fs-btn primary", "Kaydet", SaveAsync));
        // The same condition as the password field: the button appears only when editing outside
        // LDAP mode.
        if (EditingId is not null && !UserAdmin.LdapMode)
            b.AddContent(24, Button("fs-btn", "Parolayı ayarla", SetPasswordAsync));
        if (EditingId is not null)
            b.AddContent(25, Button("fs-btn", "Sil", DeleteAsync));
        // Closing only hides the form. Open resets every field the next time it is shown.
        b.AddContent(28, Button("fs-btn", "Vazgeç", () => { FormOpen = false; return Task.CompletedTask; }));
        b.CloseElement();

        b.CloseElement();
    }

    // Each helper returns a fragment, so AddContent gives it its own region and sequence numbers.
    private RenderFragment TextField(string label, string? value, Action<string?> set,
        bool disabled = false, bool password = false) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        // Passing this as the receiver makes the page re-render after the bound field changes.
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        b.AddComponentParameter(6, "Disabled", disabled);
        b.AddComponentParameter(7, "InputType", password ? InputType.Password : InputType.Text);
        b.CloseComponent();
    };

    private RenderFragment Button(string css, string text, Func<Task> onClick) => b =>
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", css);
        // Busy is read when the fragment renders, so these buttons follow the current state.
        b.AddAttribute(3, "disabled", Busy);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddContent(5, text);
        b.CloseElement();
    };

    /// <summary>
    /// On failure the previous Rows stay and the error is shown. Loading is cleared in finally so
    /// the bar cannot stay on.
    /// </summary>
    private async Task LoadAsync()
    {
        Loading = true;
        try
        {
            await using var scope = Scopes.CreateAsyncScope();
            Rows = await scope.ServiceProvider.GetRequiredService<UserAdminService>().ListAsync();
        }
        catch (Exception ex)
        {
            Show("Kullanıcılar okunamadı: " + ex.Message);
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Every field is reset, including Password, so input from one user never carries over to the
    /// next one opened.
    /// </summary>
    private void Open(UserRow? row)
    {
        FormOpen = true;
        EditingId = row?.Id;
        UserName = row?.UserName ?? "";
        DisplayName = row?.DisplayName ?? "";
        Email = row?.Email;
        Level = row?.Level ?? AppRoles.User;
        IsActive = row?.IsActive ?? true;
        Password = null;
    }

    /// <summary>
    /// An update sends neither UserName nor Password; the password is changed only through
    /// SetPasswordAsync. The success text is chosen from EditingId when the call is made.
    /// </summary>
    private Task SaveAsync() => RunAsync(admin => EditingId is { } id
            ? admin.UpdateAsync(id, DisplayName, Email, Level, IsActive)
            : admin.CreateAsync(UserName, DisplayName, Email, Level, IsActive, Password),
        EditingId is null ? "Kullanıcı oluşturuldu." : "Kullanıcı güncellendi.");

    /// <summary>
    /// Only reachable while editing, so EditingId has a value. The form stays open on this user
    /// after success. An untouched field is sent as "".
    /// </summary>
    private Task SetPasswordAsync() => RunAsync(admin => admin.SetPasswordAsync(EditingId!.Value, Password ?? ""),
        "Parola ayarlandı.", keepForm: true);

    /// <summary>
    /// keepForm is false, so a successful delete closes the form and reloads the list.
    /// </summary>
    private Task DeleteAsync() => RunAsync(admin => admin.DeleteAsync(EditingId!.Value), "Kullanıcı silindi.");

    /// <summary>
    /// Servisin hata metnini gösterir ve formu açık bırakır; başarıda formu kapatıp listeyi yeniler.
    /// </summary>
    private async Task RunAsync(Func<UserAdminService, Task<string?>> action, string success, bool keepForm = false)
    {
        // On a service error it returns before clearing Password, so the form and its input stay
        // as entered. If the reload after a success fails, LoadAsync replaces the success message
        // with its error.
        Busy = true;
        try
        {
            string? error;
            // The scope is disposed before the reload; LoadAsync opens its own.
            await using (var scope = Scopes.CreateAsyncScope())
                error = await action(scope.ServiceProvider.GetRequiredService<UserAdminService>());
            if (error != null)
            {
                Show(error);
                return;
            }
            Show(success, bad: false);
            Password = null;
            FormOpen = keepForm;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Show(ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Errors are the default. Only success messages pass bad: false.
    /// </summary>
    private void Show(string text, bool bad = true)
    {
        Message = text;
        MessageBad = bad;
    }
}
