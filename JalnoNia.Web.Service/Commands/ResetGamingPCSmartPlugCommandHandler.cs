/*
 * Lets an operator request a manual reset of the smart plug tied to a gaming PC. Handle first
 * checks that the PC and its plug both exist, then looks up the rig id for the log. Inside a
 * unit-of-work transaction it sends a RequestSmartPlugResetCommand through the mediator and adds
 * an event log, then returns the reset that the mediator produced.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public record ResetGamingPCSmartPlugCommand(string GamingPCId) : IRequest<SmartPlugReset>;

public class ResetGamingPCSmartPlugCommandHandler : IRequestHandler<ResetGamingPCSmartPlugCommand, SmartPlugReset>
{
    public ResetGamingPCSmartPlugCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator)
    {
        this.user = user;
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
    }

    #region properties

    private CurrentUser user { get; }
    private IUnitOfWork unitOfWork { get; }
    private IMediator mediator { get; }
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();
    private SmartPlugRepository smartPlugRepository => unitOfWork.GetRepository<SmartPlugRepository>();

    #endregion properties

    public async Task<SmartPlugReset> Handle(ResetGamingPCSmartPlugCommand request,
        CancellationToken cancellationToken)
    {
        // The existence checks run before the transaction, so a missing PC or plug throws before
        // anything is sent.
        if (await gamingPcRepository.FindAsync(request.GamingPCId, cancellationToken: cancellationToken) is null)
            throw new GamingPCNotFoundException();

        if (await smartPlugRepository.FindPlugAsync(request.GamingPCId, cancellationToken) is null)
            throw new SmartPlugNotFoundException();

        // The rig id is used only to tag the event log.
        var gamingRigId = await gamingRigRepository.FindIdByGamingPcIdAsync(request.GamingPCId, cancellationToken);
        // Falls back from the user's name to the email and then to the literal "operator"; for
        // example, a user with no name but an email is recorded by email.
        var requestedBy = user.Name ?? user.Email ?? "operator";

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // The reason is MANUAL. A null result is treated as a missing plug and throws inside
            // the delegate, so no log is added.
            var reset = await mediator.Send(
                new RequestSmartPlugResetCommand(request.GamingPCId, SmartPlugResetReason.MANUAL,
                    requestedBy, null), cancellationToken) ?? throw new SmartPlugNotFoundException();

            // The log takes user.Name directly, so it can be null even when requestedBy fell back
            // to the email.
            await smartPlugRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "Smart plug reset requested by an operator.",
                GamingPCId = request.GamingPCId,
                GamingRigId = gamingRigId,
                ManagerFullName = user.Name,
            }, cancellationToken);

            return reset;
        }, cancellationToken);
    }
}
