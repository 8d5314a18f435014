using System.ComponentModel.DataAnnotations;
using JalnoNia.Web.Domain;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class CreateGamingPCCommand : IRequest<GamingPC>
{
    public string? InternalName { get; set; }
    
    [MaxLength(30)]
    public string? InternalNote { get; set; }
    
    // Sourced from the route and injected into the command in the controller, because
    // the route can carry a code as well as an id and that mapping has to happen there.
    public string? HosterId { get; private set; }

    /// <summary>
    /// The private setter means only this method assigns HosterId, after the controller resolves
    /// the route value.
    /// </summary>
    public void SetHosterId(string hosterId) => HosterId = hosterId;
}
