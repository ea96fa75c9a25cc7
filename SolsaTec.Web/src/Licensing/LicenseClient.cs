using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace SolsaTec.Web.Licensing;

/// <summary>Etkinleştirme yanıtı: imzalı jeton, plan ve dönem sonu.</summary>
public sealed record ActivationData(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("termEnd")] DateTimeOffset TermEnd);

/// <summary>Kontrol yanıtı: <c>ok</c>, <c>renewed</c>, <c>rebind_required</c>, <c>vkn_changed</c>, <c>revoked</c>.</summary>
public sealed record CheckData(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("token")] string? Token);

/// <summary>
/// Sunucu çağrısının sonucu. <see cref="Unreachable"/> sunucuya hiç ulaşılamadığını söyler;
/// ulaşılıp reddedilen istekte <see cref="Error"/> sunucunun hata kodu, <see cref="Message"/> açıklamasıdır.
/// </summary>
public sealed record LicenseClientResult<T>(bool Ok, T? Data, string? Message, string? Error, bool Unreachable) where T : class;

/// <summary>Lisans sunucusunun istemcisi ("quanolor-auth" HttpClient'ı üzerinden).</summary>
public sealed class LicenseClient(IHttpClientFactory http, IOptions<LicenseOptions> options)
{
    /// <summary>
    /// The anonymous object's property names become the JSON field names, so renaming these
    /// parameters changes what the server receives.
    /// </summary>
    public Task<LicenseClientResult<ActivationData>> ActivateAsync(string code, string vkn, string machineHash,
        string appVersion, CancellationToken ct = default) =>
        PostAsync<ActivationData>("api/activate", new { code, vkn, machineHash, appVersion }, ct);

    public Task<LicenseClientResult<CheckData>> CheckAsync(string vkn, string module, string machineHash,
        DateTimeOffset issuedAt, CancellationToken ct = default) =>
        PostAsync<CheckData>("api/check", new { vkn, module, machineHash, issuedAt }, ct);

    private async Task<LicenseClientResult<T>> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        HttpResponseMessage response;
        try
        {
            var client = http.CreateClient("quanolor-auth");
            response = await client.PostAsJsonAsync(new Uri(new Uri(options.Value.ServerUrl.TrimEnd('/') + "/"), path), body, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return new(false, null, "Lisans sunucusuna ulaşılamadı: " + ex.Message, "unreachable", true);
        }

        // The response is disposed on every return path below.
        using (response)
        {
            try
            {
                if (response.IsSuccessStatusCode)
                    return new(true, await response.Content.ReadFromJsonAsync<T>(ct), null, null, false);
                // A refusal body missing either field falls back to the status code and "refused".
                // A body that is not JSON lands in the catch below.
                var refusal = await response.Content.ReadFromJsonAsync<Refusal>(ct);
                return new(false, null, refusal?.Message ?? $"Lisans sunucusu isteği reddetti ({(int)response.StatusCode}).",
                    refusal?.Error ?? "refused", false);
            }
            catch (System.Text.Json.JsonException)
            {
                return new(false, null, $"Lisans sunucusunun yanıtı okunamadı ({(int)response.StatusCode}).", "bad_response", false);
            }
        }
    }

    private sealed record Refusal(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message);
}
