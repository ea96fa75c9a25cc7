namespace SolsaTec.Domain.Rules;

public enum UserScopeMode
{
    /// <summary>
    /// Everyone is the zero value, so an unset scope affects all users.
    /// </summary>
    Everyone,

    /// <summary>Yalnızca seçilen kullanıcılar etkilenir.</summary>
    OnlySelected,

    /// <summary>Seçilenler dışındaki herkes etkilenir.</summary>
    ExceptSelected
}
