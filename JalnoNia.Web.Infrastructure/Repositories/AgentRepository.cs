using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

/// <summary>
/// Agents are owned by their gaming PC: an agent's id is its gaming PC's id, and its row stays with the PC.
/// </summary>
public class AgentRepository(TorrariaWebDbContext context)
{
    protected TorrariaWebDbContext Context { get; } = context;

    public async Task<Agent?> FindAsync(string id, bool asNoTracking = false, CancellationToken cancellationToken = default)
    {
        var query = asNoTracking ? Context.GamingPCs.AsNoTracking() : Context.GamingPCs;
        return (await query.FirstOrDefaultAsync(pc => pc.Id == id, cancellationToken))?.Agent;
    }

    /// <summary>Gives the agent to the gaming PC of its id; an agent registered on its own gets a PC that is being prepared.</summary>
    public async Task AddAsync(Agent agent, CancellationToken cancellationToken = default)
    {
        var gamingPC = await Context.GamingPCs.FirstOrDefaultAsync(pc => pc.Id == agent.Id, cancellationToken);
        if (gamingPC == null)
        {
            gamingPC = new GamingPC
            {
                Id = agent.Id,
                InternalName = agent.Name,
                ListingState = GamingPCListingState.PREPARING,
                Created = agent.CreatedAt,
                LastUpdate = agent.CreatedAt
            };
            await Context.GamingPCs.AddAsync(gamingPC, cancellationToken);
        }

        gamingPC.Agent = agent;
    }

    /// <summary>True when the agent exists; its row stays with its gaming PC, which can be restored.</summary>
    public Task<bool> RemoveAsync(string id, CancellationToken cancellationToken = default) =>
        Context.GamingPCs.AnyAsync(pc => pc.Id == id, cancellationToken);
}
