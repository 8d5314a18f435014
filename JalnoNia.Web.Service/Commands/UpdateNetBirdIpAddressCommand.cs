/*
 * Defines a request with no result value that carries the id of one gaming rig, passed in through
 * its constructor.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Clients.NetBird;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

public class UpdateNetBirdIpAddressCommand : IRequest
{
    public UpdateNetBirdIpAddressCommand(string rigId)
    {
        RigId = rigId;
    }

    public string RigId { get; set; }
}
