using SolsaTec.Infrastructure.Entities;
using SolsaTec.Licensing;

namespace SolsaTec.Web.Licensing;

/// <summary>
/// The result of checking one module's license, normalised so the UI asks a single
/// question - "is this module usable?" - instead of interpreting a row and a verification
/// status itself.
/// </summary>
public sealed record ModuleLicense
{
    /// <summary>
    /// The module identifier this result describes; the record carries no check tying it to Row, so
    /// callers keep the two consistent.
    /// </summary>
    public required string Module { get; init; }

    /// <summary>
    /// Checked alongside Status in IsUsable, so a usable status alone never makes the module
    /// usable.
    /// </summary>
    public required LicenseKind Kind { get; init; }

    /// <summary>The verification status of the key.</summary>
    public LicenseStatus Status { get; init; }

    /// <summary>The stored row.</summary>
    public InstalledLicense? Row { get; init; }

    /// <summary>Why the key doesn't verify. Empty when it does.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>
    /// Whether the module may be pulled in at all: the kind must be valid and the
    /// status must be usable.
    /// </summary>
    public bool IsUsable => Kind == LicenseKind.Valid && Status.IsUsable;
}
