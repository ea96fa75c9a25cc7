/*
 * Records a license installed for a module: its code and token, when it was activated, the result
 * of its latest check, and when and why it was dropped.
 */
using System;

namespace SolsaTec.Infrastructure.Entities;

public class InstalledLicense
{
    public string Module { get; set; } = "";
    public string Code { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTime ActivatedAt { get; set; }
    public DateTime? LastCheckAt { get; set; }
    public string? LastCheckStatus { get; set; }
    public string? LastCheckDetail { get; set; }
    /// <summary>
    /// DroppedAt and ControlsStoppedAt are separate nullable timestamps, so either one can be set
    /// without the other.
    /// </summary>
    public DateTime? DroppedAt { get; set; }
    public string? DroppedReason { get; set; }
    public DateTime? ControlsStoppedAt { get; set; }
}
