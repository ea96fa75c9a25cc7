namespace SolsaTec.Licensing.Tokens;

/// <summary>
/// Ticari planı ifade eder.
/// </summary>
public enum LicensePlan
{
    /// <summary>
    /// Free is 0 and so is the default of an unset plan.
    /// </summary>
    Free = 0,
    Standard,
    Premium,
}
