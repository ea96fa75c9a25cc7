using System.Text.Json.Serialization;

namespace SolsaTec.Domain.Rules;

/// <summary>
/// Koşul ağacının bir düğümü. JSON'da "$tip" alanıyla grup ya da yaprak olarak ayrılır.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$tip")]
[JsonDerivedType(typeof(ConditionGroup), "group")]
[JsonDerivedType(typeof(ConditionLeaf), "leaf")]
public abstract record ConditionNode;
