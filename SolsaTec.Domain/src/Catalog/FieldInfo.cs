/*
 * Describes one field of a catalog table: its key, display name, value kind, source, and the SQL
 * expression that reads it. It also carries optional settings: ordinal, integer flag, min and max
 * values, real-null flag, view name, group and code list.
 */
using System.Collections.Generic;

namespace SolsaTec.Domain.Catalog;

public enum ValueKind { Text, Number, Date, Boolean, Guid }

public enum FieldSource { Column, Computed, ViewColumn }

public enum FieldGroup { Normal, RecordInfo, Hidden }

public sealed record FieldInfo
{
    public required string Key { get; init; }

    public required string DisplayName { get; init; }

    public required ValueKind Kind { get; init; }

    public required FieldSource Source { get; init; }

    public required string SqlExpression { get; init; }

    public int? Ordinal { get; init; }

    public bool IsInteger { get; init; }

    public long? MinValue { get; init; }

    public long? MaxValue { get; init; }

    public bool CanBeRealNull { get; init; }

    /// <summary>ViewColumn alanlarında görünümün adı, başka alanlarda null.</summary>
    public string? ViewName { get; init; }

    /// <summary>
    /// Fields stay in the Normal group unless an initializer sets another group.
    /// </summary>
    public FieldGroup Group { get; init; } = FieldGroup.Normal;

    public IReadOnlyDictionary<string, string>? CodeList { get; init; }
}
