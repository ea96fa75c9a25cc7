// Lisans sunucusunun yerine geçen düz bir stand-in (gerçek sunucu satıcınındır ve burada yoktur).
// Her etkinleştirmeyi ve her kontrolü reddeder; hiçbir jeton üretmez ve hiçbir kodu tanımaz.
// Başlatma: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/activate", () => Results.Json(
    new { error = "refused", message = "Lisans sunucusu (stand-in) etkinleştirmeyi reddetti." }, statusCode: 403));
app.MapPost("/api/check", () => Results.Json(
    new { error = "refused", message = "Lisans sunucusu (stand-in) kontrolü reddetti." }, statusCode: 403));

app.Run();
