using Microsoft.JSInterop;

namespace SolsaTec.Web.Services;

/// <summary>
/// Saatleri kullanıcıya gösterilecek zaman dilimine çevirir. <c>App:TimeZone</c> verilmişse o
/// dilim sabittir; verilmemişse ilk sayfa açılışında tarayıcının dilimi alınır.
/// </summary>
public sealed class ClientClock(TimeZoneInfo zone, bool isFixed = false)
{
    private TimeZoneInfo _zone = zone;
    private bool _settled = isFixed;

    public DateTime ToLocal(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), _zone);

    public DateTime ToUtc(DateTime local) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), _zone);

    public DateTime Today => ToLocal(DateTime.UtcNow).Date;

    /// <summary>Tarayıcının dilimini bir kez alır; dilim yeni değiştiyse true döner.</summary>
    public async Task<bool> EnsureAsync(IJSRuntime js)
    {
        if (_settled) return false;
        _settled = true;
        var id = await js.InvokeAsync<string?>("eval", "Intl.DateTimeFormat().resolvedOptions().timeZone");
        if (string.IsNullOrWhiteSpace(id) || !TimeZoneInfo.TryFindSystemTimeZoneById(id, out var found)
            || found.Id == _zone.Id)
            return false;
        _zone = found;
        return true;
    }
}
