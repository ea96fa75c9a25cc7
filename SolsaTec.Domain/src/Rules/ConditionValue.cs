using System.Text.Json.Serialization;

namespace SolsaTec.Domain.Rules;

/// <summary>
/// A single value operand in a condition: either a literal or a reference to another field (or, inside a
/// VALIDATION's assertion, <c>{new.X}</c>/<c>{old.X}</c> for update-trigger rules).
/// </summary>
/// <remarks>
/// Serialized with a discriminator (<c>"$tip"</c>).
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$tip")]
[JsonDerivedType(typeof(LiteralValue), "literal")]
[JsonDerivedType(typeof(FieldValue), "field")]
public abstract record ConditionValue;

/// <summary>A literal: a number, string, boolean, date, or null.</summary>
public sealed record LiteralValue(
    [property: JsonConverter(typeof(LiteralJsonConverter))] object? Value) : ConditionValue;

/// <summary>A reference to a catalog field key. E.g. FieldKey = "owner.Type_Enum".</summary>
public sealed record FieldValue(string FieldKey) : ConditionValue;
