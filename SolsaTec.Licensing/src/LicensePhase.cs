namespace SolsaTec.Licensing;

/// <summary>Lisansın içinde bulunduğu evre.</summary>
public enum LicensePhase
{
    /// <summary>
    /// Active is 0 and is the default value; inserting members would shift the numbers of later
    /// ones.
    /// </summary>
    Active = 0,
    Grace,
    Expired,
}
