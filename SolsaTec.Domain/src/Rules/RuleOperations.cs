namespace SolsaTec.Domain.Rules;

/// <summary>Hangi veri değiştirme işlemlerinde kontrol çalışacak.</summary>
[System.Flags]
public enum RuleOperations
{
    None = 0,
    /// <summary>
    /// Powers of two let values combine, e.g. Insert | Update = 3.
    /// </summary>
    Insert = 1,
    Update = 2,
    Delete = 4
}
