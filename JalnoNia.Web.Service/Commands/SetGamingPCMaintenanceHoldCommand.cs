/*
 * Command that asks to turn a maintenance hold on or off for a gaming PC and says whether to apply
 * it now; the PC id can only be set through SetGamingPCId.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

public class SetGamingPCMaintenanceHoldCommand : IRequest<GamingPC>
{
    public string? Id { get; private set; }

    public bool Enabled { get; set; }

    public bool ApplyNow { get; set; }

    public void SetGamingPCId(string id) => Id = id;
}
