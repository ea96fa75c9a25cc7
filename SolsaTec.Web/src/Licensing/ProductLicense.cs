using System;
using System.Collections.Generic;
using System.Linq;
using SolsaTec.Infrastructure.Entities;
using SolsaTec.Licensing;

namespace SolsaTec.Web.Licensing;

/// <summary>
/// The resolved whole-product license — one core license plus zero or
/// more add-on licenses. The app asks this for every license decision,
/// so checks like "is this add-on enabled" read identically to the
/// existing "is this module installed" checks.
/// </summary>
public sealed record ProductLicense
{
    /// <summary>
    /// Core lookup takes the first RecordControls entry; later duplicates are ignored.
    /// </summary>
    public required IReadOnlyList<ModuleLicense> Licenses { get; init; }

    /// <summary>The VKN of the machine this installation runs on.</summary>
    public string? LocalVkn { get; init; }

    /// <summary>The hashed serial of the machine this installation runs on.</summary>
    public string? LocalMachineHash { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>The core (RecordControls) license — the product base.</summary>
    public ModuleLicense? Core =>
        Licenses.FirstOrDefault(l => l.Module == "RecordControls");

    /// <summary>
    /// With no RecordControls entry, Kind falls back to None; Status and Row are null in that case.
    /// </summary>
    public LicenseKind Kind => Core?.Kind ?? LicenseKind.None;

    public LicenseStatus? Status => Core?.Status;

    public InstalledLicense? Row => Core?.Row;

    public bool IsUsable => Core?.IsUsable ?? false;

    /// <summary>
    /// Locked is always the inverse of IsUsable, so a missing core license locks the product even
    /// when add-on licenses are usable.
    /// </summary>
    public bool Locked => !IsUsable;

    /// <summary>Whether a module (core or add-on) is licensed and usable.</summary>
    public bool AllowsModule(string module) =>
        Licenses.Any(l => l.Module == module && l.IsUsable);
}
