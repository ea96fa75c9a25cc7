using System.Text.Json.Serialization;

namespace SolsaTec.Mikro.Catalog;

/// <summary>
/// Modülün tanıdığı tek bilgi: bir tablonun anlamlı alanı; adı, kod eşlemesi,
/// kod listesi ya da arama görünümü. JSON sözleşmesindeki adlar
/// <c>name/codes/codeList/lookup</c>.
/// </summary>
public sealed record CatalogField(
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("codes")] Dictionary<string, string>? Codes = null,
	[property: JsonPropertyName("codeList")] string? CodeList = null,
	[property: JsonPropertyName("lookup")] CatalogLookup? Lookup = null
);

/// <summary>
/// Describes the view that resolves a field's code to readable text: View names it, Key is the
/// column matched against the field value, Label is the column shown. All three are required JSON
/// properties "view", "key", "label".
/// </summary>
public sealed record CatalogLookup(
	[property: JsonPropertyName("view")] string View,
	[property: JsonPropertyName("key")] string Key,
	[property: JsonPropertyName("label")] string Label
);
