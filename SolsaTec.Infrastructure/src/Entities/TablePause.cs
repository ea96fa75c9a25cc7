/*
 * Marks one company's table as paused, and records when this happened (UTC by default), by whom
 * and why.
 */
using System;

namespace SolsaTec.Infrastructure.Entities;

public class TablePause
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CompanyCode { get; set; } = "";
    public string TableName { get; set; } = "";
    public DateTime PausedAt { get; set; } = DateTime.UtcNow;
    public string? PausedBy { get; set; }
    public string? Reason { get; set; }
}
