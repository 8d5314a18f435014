/*
 * Reacts to an agent's EnableWdac result by deciding whether the matching gaming rig may return to
 * the pool. A failed result, an unknown host or a rig not in RESETTING ends the handler with a log
 * and no change. Otherwise the display gate and then the smart plug gate may each hold the rig,
 * recording why and saving. Only when both gates pass is SetupPasswordCommand sent and the rig
 * marked AVAILABLE.
 */
using System.Threading;
using System.Threading.Tasks;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.PhysicalDisplays;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands
{
    public class EnableWdacResponseCommandHandler : IRequestHandler<EnableWdacResponseCommand>
    {
        private readonly ILogger<EnableWdacResponseCommandHandler> logger;
        private readonly IUnitOfWork unitOfWork;
        private readonly IMediator mediator;
        private readonly SmartPlugOfferGate smartPlugGate;
        private readonly PhysicalDisplayGate displayGate;

        public EnableWdacResponseCommandHandler(
            ILogger<EnableWdacResponseCommandHandler> logger,
            IUnitOfWork unitOfWork,
            IMediator mediator,
            SmartPlugOfferGate smartPlugGate,
            PhysicalDisplayGate displayGate)
        {
            this.logger = logger;
            this.unitOfWork = unitOfWork;
            this.mediator = mediator;
            this.smartPlugGate = smartPlugGate;
            this.displayGate = displayGate;
        }

        public async Task Handle(EnableWdacResponseCommand request, CancellationToken cancellationToken)
        {
            if (!request.Result.Success)
            {
                logger.LogError("Agent response command EnableWdac failed; rig stays out of the pool. HostId = {HostId}, Error = {Error}",
                    request.Result.HostId, request.Result.Error);
                // A failed result leaves the rig in whatever state it holds, and nothing is saved.
                return;
            }

            logger.LogInformation("Agent response command EnableWdac completed successfully. HostId = {HostId}", request.Result.HostId);

            var gamingRigRepository = unitOfWork.GetRepository<GamingRigRepository>();
            // The result's HostId is looked up as a gaming PC id, not a rig id; the smart plug
            // gate below receives the same HostId.
            var gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(request.Result.HostId, cancellationToken);
            if (gamingRig is null)
            {
                logger.LogWarning("EnableWdac succeeded for an unknown HostId = {HostId}", request.Result.HostId);
                return;
            }

            // Only a rig in RESETTING is promoted, so a repeated or late result for a rig in any
            // other state changes nothing.
            if (gamingRig.State != GamingRigState.RESETTING)
            {
                logger.LogInformation("EnableWdac succeeded but rig is in {State}, leaving it alone. GamingRigId = {GamingRigId}", gamingRig.State, gamingRig.Id);
                return;
            }

            // The display check runs first and synchronously, and any non-null reason means hold.
            // Each hold path saves its own record and returns before the password step.
            var displayHoldReason = displayGate.WhyNotOfferable(gamingRig.GamingPC);
            if (displayHoldReason is not null)
            {
                await displayGate.RecordHeldAsync(gamingRig, displayHoldReason, cancellationToken);
                await unitOfWork.SaveChangesAsync(cancellationToken);
                return;
            }

            var holdReason = await smartPlugGate.WhyNotOfferableAsync(request.Result.HostId, cancellationToken);
            if (holdReason is not null)
            {
                await smartPlugGate.RecordHeldAsync(gamingRig, holdReason, cancellationToken);
                await unitOfWork.SaveChangesAsync(cancellationToken);
                return;
            }

            // The password command runs before any state change, so if the send throws the rig
            // stays RESETTING and is not offered.
            await mediator.Send(new SetupPasswordCommand(request.Result.HostId), cancellationToken);

            gamingRig.State = GamingRigState.AVAILABLE;
            // The PC is promoted only if it is also RESETTING; a PC in any other state keeps that
            // state.
            if (gamingRig.GamingPC.State == GamingPCState.RESETTING)
                gamingRig.GamingPC.State = GamingPCState.AVAILABLE;
            // One save writes the rig and PC state changes together.
            await unitOfWork.SaveChangesAsync(cancellationToken);

            logger.LogInformation("WDAC deny policy active; password rotated and gaming rig state set to AVAILABLE. GamingRigId = {GamingRigId}", gamingRig.Id);
        }
    }
}
