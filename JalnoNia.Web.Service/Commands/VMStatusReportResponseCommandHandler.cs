/*
 * Handles a host's VM status report by finding the gaming PC by the report's host id and loading
 * that PC's rigs for update. It then visits each rig inside a unit-of-work transaction and looks
 * up the report entry whose VM name equals the rig's VmName.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Extensions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class VMStatusReportResponseCommandHandler : IRequestHandler<VMStatusReportResponseCommand>
{
    private IUnitOfWork _unitOfWork;
    private IMediator _mediator;

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();
    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

    public VMStatusReportResponseCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    public async Task Handle(VMStatusReportResponseCommand request, CancellationToken cancellationToken)
    {
        // The lookup goes through the rig repository but is typed for GamingPC; a missing PC
        // throws GamingPCNotFoundException before any rigs are loaded.
        var gamingPc = await gamingRigRepository.GetEntityAsync<GamingPC>(request.Status.HostId, cancellationToken) ??
            throw new GamingPCNotFoundException();

        // The rigs are loaded for update before the transaction below is opened.
        var gamingRigs = await gamingRigRepository.GetForUpdateByGamingPcIdAsync(gamingPc.Id, cancellationToken);

        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            foreach (var gamingRig in gamingRigs)
            {
                // FirstOrDefault takes the first entry with an equal VM name, so a later duplicate
                // in the report is not used, and a rig with no entry gets null.
                var vmStatus = request.Status.VMList.FirstOrDefault(x => x.VMName == gamingRig.VmName);

                if (vmStatus is not null)
                {
                }
            }
        }, cancellationToken);
    }
}
