/*
 * Activates an existing gaming rig. It loads the rig for update, then inside one unit-of-work
 * transaction writes an INFO event log naming the current manager, overwrites the rig's state,
 * hardware and pricing fields from the command, and saves. The rig lookup runs before the
 * transaction opens, so an unknown id throws GamingRigNotFoundException without starting one.
 */
using System;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Options;
using JalnoNia._Common.Options;

namespace JalnoNia.Web.Service.Commands;

public class EnableGamingRigCommandHandler
    : IRequestHandler<EnableGamingRigCommand, GamingRig>
{
    private CurrentUser _user;
    private IUnitOfWork _unitOfWork;
    private readonly TemplateOptions templateOptions;

    public EnableGamingRigCommandHandler(
    CurrentUser user,
    IUnitOfWork unitOfWork,
    IOptions<TemplateOptions> options
)
    {
        _user = user;
        _unitOfWork = unitOfWork;
        templateOptions = options.Value;
    }

    /// <summary>
    /// The repository is resolved from the unit of work on every access instead of being cached in
    /// a field, so the handler reads and logs through the same _unitOfWork it later saves with.
    /// </summary>
    private GamingRigRepository gamingRigRepository
        => _unitOfWork.GetRepository<GamingRigRepository>();
    private GamingPCRepository gamingPCRepository
        => _unitOfWork.GetRepository<GamingPCRepository>();

    public async Task<GamingRig> Handle(EnableGamingRigCommand request, CancellationToken cancellationToken)
    {
        var gamingRig = await gamingRigRepository.GetForUpdateAsync(request.Id, cancellationToken)
            ?? throw new GamingRigNotFoundException();

        return await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {

            await gamingRigRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "Gaming rig was activated.",
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId,
                ManagerFullName = _user.Name
            }, cancellationToken);

            // Every value here is copied from the request as given, and the handler does no range
            // checks, so a CreditPricePerHour of 0 is stored as 0.
            gamingRig.State = GamingRigState.AVAILABLE;
            gamingRig.InternalName = request.InternalName;
            gamingRig.CreditPricePerHour = request.CreditPricePerHour;
            gamingRig.GpuType = request.GpuType;
            gamingRig.CpuType = request.CpuType;
            gamingRig.MemoryGB = request.MemoryGB;
            gamingRig.CpuCores = request.CpuCores;
            gamingRig.ALLAVIABenchmarkScore = request.ALLAVIABenchmarkScore;
            gamingRig.LastUpdate = DateTime.UtcNow;

            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return gamingRig;

        }, cancellationToken);

    }
}
