namespace SolsaTec.Licensing;

/// <summary>
/// Lisansın açtığı özelliklerin adları.
/// </summary>
public static class LicenseFeatures
{
    /// <summary>Kayıt denetimi.</summary>
    public static class RecordControls
    {
        /// <summary>
        /// These strings are names matched as feature identifiers, so renaming a value changes
        /// which feature it refers to.
        /// </summary>
        public const string Controls = "Controls";

        public const string OwnCompaniesOnly = "OwnCompaniesOnly";

        public const string PremiumTemplates = "PremiumTemplates";
    }
}
