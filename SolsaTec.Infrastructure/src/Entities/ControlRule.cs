/*
 * Defines the stored shape of control rules. A ControlRule belongs to one company and table and
 * owns a set of ordered ControlRuleClause rows, and its broken and validated status is computed
 * from those clauses rather than stored. CompiledRule holds a rule flattened for one database, and
 * Violation records a single logged hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolsaTec.Domain.Rules;

namespace SolsaTec.Infrastructure.Entities;

/// <summary>Bir tabloya atanmış kontrol kuralı.</summary>
public class ControlRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CompanyCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string TableName { get; set; } = "";

    public string? ScopeJson { get; set; }

    public UserScopeMode UserScope { get; set; }

    public string? UserNumbersCsv { get; set; }

    public string? RoleNumbersCsv { get; set; }

    public string? IgnoredFieldsCsv { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Defaults to true for new instances, while the other two flags on this class start false.
    /// </summary>
    public bool AppliesWithoutMikroSession { get; set; } = true;

    public bool AppliesToSystemUser { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Recomputed on every read from Clauses, so a rule with no clauses is never broken.
    /// </summary>
    public bool IsBroken => Clauses.Any(c => c.IsBroken);

    /// <summary>
    /// The Count check is needed because All is true on an empty list. With zero clauses the rule
    /// is not validated, and with three clauses a single one that is not Validated makes it false.
    /// </summary>
    public bool IsValidated => Clauses.Count > 0 && Clauses.All(c => c.Validation == ValidationState.Validated);

    /// <summary>
    /// Starts as an empty collection, so both computed properties above work on a new rule without
    /// a null check.
    /// </summary>
    public ICollection<ControlRuleClause> Clauses { get; set; } = [];
}

public class ControlRuleClause
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ControlRuleId { get; set; }
    /// <summary>
    /// Navigation to the owning rule. The null! only silences the nullable warning, and the value
    /// stays null until it is set.
    /// </summary>
    public ControlRule ControlRule { get; set; } = null!;
    public int SortOrder { get; set; }
    public string? AssertionJson { get; set; }

    /// <summary>
    /// New clauses cover inserts and updates, and any other operation must be added to these flags
    /// explicitly.
    /// </summary>
    public RuleOperations Operations { get; set; } = RuleOperations.Insert | RuleOperations.Update;

    public string MessageTemplate { get; set; } = "";
    public AssertionMode Mode { get; set; }

    public ValidationState Validation { get; set; }

    /// <summary>
    /// Any clause with this set makes ControlRule.IsBroken true.
    /// </summary>
    public bool IsBroken { get; set; }

    public string? BrokenReason { get; set; }
    public long? LastElapsedMs { get; set; }
    public DateTime? LastCheckedAt { get; set; }
}

/// <summary>
/// Keeps operations as three separate booleans instead of a flags value, and keeps its checks as
/// expression strings.
/// </summary>
public class CompiledRule
{
    public Guid Id { get; set; }
    public string DatabaseName { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public string TableName { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsValidated { get; set; }
    public bool AppliesWithoutMikroSession { get; set; }

    public bool AppliesToSystemUser { get; set; }
    public bool TablePaused { get; set; }
    public string IdentityColumn { get; set; } = "";

    public string ViolationPredicate { get; set; } = "";

    public string MessageExpression { get; set; } = "";

    public string? UserScopePredicate { get; set; }

    public bool OnInsert { get; set; }

    public bool OnUpdate { get; set; }

    public bool OnDelete { get; set; }
    public string? ExtensionJoin { get; set; }
    public string? RecordLabelExpression { get; set; }

    public string? MeaningfulChangePredicate { get; set; }

    public string? ValueSnapshotExpression { get; set; }

    public int SortOrder { get; set; }
}

/// <summary>
/// RuleId is nullable, and the rule's name and table are kept beside it as their own text columns.
/// </summary>
public class Violation
{
    public long Id { get; set; }

    public Guid? RuleId { get; set; }

    public string CompanyCode { get; set; } = "";
    public string? TableName { get; set; }
    public string? RuleName { get; set; }
    public DateTime OccurredAt { get; set; }
    public byte Operation { get; set; }
    public int? UserNo { get; set; }
    public string? RecordLabel { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }

    public string? FieldValues { get; set; }
}
