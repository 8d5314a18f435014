/*
 * Joins a gaming PC to a game by string ids and references, timestamped in UTC at construction.
 */
using System;

namespace JalnoNia.Web.Domain;

public class GamingPCGame:BaseEntity
{
    public string? GamingPCId { get; set; }
    public string? GameId { get; set; }

    public virtual GamingPC GamingPC { get; set; }
    public virtual Game Game { get; set; }

    public DateTime Created { get; set; } = DateTime.UtcNow;
}
