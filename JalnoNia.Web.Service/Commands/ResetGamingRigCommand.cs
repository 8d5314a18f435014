/*
 * MediatR request carrying the id of the gaming rig to reset, answered with the GamingRig.
 */
using JalnoNia.Web.Domain;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Service.Commands;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

public class ResetGamingRigCommand : IRequest<GamingRig>
{
    public ResetGamingRigCommand(string id)
    {
        Id = id;
    }

    public string Id { get; }
}
