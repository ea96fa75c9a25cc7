using SolsaTec.Infrastructure.Entities;

namespace SolsaTec.Web.Services;

/// <summary>
/// Kusur satırı + (varsa) bağlı kontrolün UUID'si.
/// </summary>
public sealed record ViolationEntry(Violation Row, Guid? ControlId = null);
