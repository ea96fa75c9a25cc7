namespace SolsaTec.Domain.Rules;

/// <summary>
/// Hata yolu için Must assertion ne kontrol eder.
/// <see cref="MustHold"/>: koşul sağlanmıyorsa hata.
/// <see cref="MustNotHold"/>: koşul sağlanıyorsa hata.
/// </summary>
public enum AssertionMode
{
    /// <summary>
    /// MustHold is the zero value, so an unset mode means MustHold.
    /// </summary>
    MustHold,
    MustNotHold
}
