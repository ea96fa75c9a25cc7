namespace SolsaTec.Infrastructure.Services;

/// <summary>Bir maddenin doğrulama sonucu.</summary>
public sealed record ClauseResult(Guid ClauseId, int SortOrder, bool Success, string? Error, long? ElapsedMs);

/// <summary>Kaydın sonucu; Error ilk başarısız maddenin hatasıdır.</summary>
public sealed record SaveRuleResult(bool Success, IReadOnlyList<ClauseResult> Clauses, bool TriggerCreated)
{
    public string? Error => Clauses.FirstOrDefault(c => !c.Success)?.Error;
}

/// <summary>Sağlık taramasında doğrulanamayan bir madde.</summary>
public sealed record HealthIssue(Guid RuleId, string Name, string CompanyCode, string TableName, string Error);

/// <summary>Sağlık taraması: taranan kontrol sayısı, sağlam olanlar, sorunlar ve süre.</summary>
public sealed record HealthReport(int Checked, int Healthy, IReadOnlyList<HealthIssue> Issues, long ElapsedMs)
{
    public int Broken => Checked - Healthy;
}
