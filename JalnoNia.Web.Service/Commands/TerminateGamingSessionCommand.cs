using System;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Pure teardown of a gaming session: marks it terminated, settles credit
/// (for active sessions) and tears down the VPN policy. No domain events,
/// no rating logic — callers own those. Returns the same
/// <see cref="GamingSession"/> instance it was given.
///
/// Idempotent: an already-terminated input session is returned as-is.
/// </summary>
public class TerminateGamingSessionCommand : IRequest<GamingSession>
{
    public TerminateGamingSessionCommand(GamingSession gamingSession, TerminationReason? reason = default)
    {
        this.GamingSession = gamingSession;
        this.Reason = reason;
    }

    public GamingSession GamingSession { get; }

    /// <summary>
    /// Reason for the termination, recorded in GamingSession.TerminationReason.
    /// Optional: when null, a non-active session falls back to Aborted and
    /// an active session keeps the reason it already has.
    /// </summary>
    public TerminationReason? Reason { get; }
}

public class TerminateGamingSessionCommandHandler
    : IRequestHandler<TerminateGamingSessionCommand, GamingSession>
{
    private IUnitOfWork unitOfWork;
    private IMediator mediator;
    private ILogger<TerminateGamingSessionCommandHandler> logger;

    public TerminateGamingSessionCommandHandler(
        IUnitOfWork unitOfWork,
        IMediator mediator,
        ILogger<TerminateGamingSessionCommandHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
        this.logger = logger;
    }

    private GamerRepository gamerRepository => this.unitOfWork.GetRepository<GamerRepository>();
    private HosterRepository hosterRepository => this.unitOfWork.GetRepository<HosterRepository>();

    public async Task<GamingSession> Handle(TerminateGamingSessionCommand request, CancellationToken cancellationToken)
    {
        GamingSession gamingSession = request.GamingSession;
        // Returns before any transaction. A repeat call saves nothing and does not run the NetBird
        // teardown again.
        if (gamingSession.State == GamingSessionState.TERMINATED)
        {
            this.logger.LogWarning(
                "Gaming session {SessionId} is already terminated; it is left as it is.", gamingSession.Id);
            return gamingSession;
        }

        await this.unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // Only ACTIVE sessions are billed. Every other non-terminated state ends with zero
            // minutes and no charge.
            if (gamingSession.State == GamingSessionState.ACTIVE)
                // settle metered billing, charge the gamer, credit the hoster.
                await this.SettleActiveSessionAsync(gamingSession, cancellationToken);
            else
            {
                // preparation-phase termination: no billing, reason from caller
                // (or a sensible default).
                gamingSession.TerminationReason = request.Reason ?? TerminationReason.SESSION_CANCELLED_NO_LOGIN;
                gamingSession.FreeMinutes = 0;
                gamingSession.PaidMinutes = 0;
                gamingSession.CreditSpent = decimal.Zero;
            }

            gamingSession.State = GamingSessionState.TERMINATED;
            gamingSession.Terminated = DateTime.UtcNow;
            gamingSession.LastUpdate = DateTime.UtcNow;
            gamingSession.NextCheck = null;
            // For an active session only an explicit reason replaces the one it already has. A
            // session terminated during preparation already got its reason above.
            if (request.Reason.HasValue)
                gamingSession.TerminationReason = request.Reason.Value;
        }, cancellationToken);

        // external teardown runs after the commit; a failure is only logged.
        if (gamingSession.NetBirdPolicyId != null)
        {
            // The session is already committed as terminated. A failing policy deletion is logged
            // and does not undo that.
            try
            {
                await this.mediator.Send(
                    new TerminateNetBirdGamingSessionCommand(gamingSession.Id), cancellationToken);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to delete NetBird policy {PolicyId} for terminated gaming session {SessionId}.",
                    gamingSession.NetBirdPolicyId, gamingSession.Id);
            }
        }

        return gamingSession;
    }

    private async Task SettleActiveSessionAsync(GamingSession gamingSession, CancellationToken cancellationToken)
    {
        string? hosterId = default;

        // bill per started minute (ceiling).
        DateTime now = DateTime.UtcNow;
        // Billing is per started minute: 30 min 1 s bills as 31. An ACTIVE session must have
        // Started set, or .Value throws.
        int elapsedMinutes = Convert.ToInt32(Math.Ceiling((now - gamingSession.Started!.Value).TotalMinutes));

        // Elapsed time past MaximumLengthPaidMinutes is not billed.
        int paidMinutes = Math.Min(elapsedMinutes, gamingSession.MaximumLengthPaidMinutes);

        Gamer? gamer = await this.gamerRepository.FindAsync(gamingSession.GamerId, false, cancellationToken);
        if (gamer == null)
            throw new GamerNotFoundException();

        // round the charge up so a fractional minute never undercharges, and
        // cap at the gamer's balance.
        decimal creditSpent = Math.Min(
            Math.Ceiling((paidMinutes * ((decimal)gamingSession.CreditPricePerHour / 60m)) * 10000) / 10000m,
            gamer.Credit);

        // The charge is rounded up to four decimals, then limited to the gamer's credit. Example:
        // 31 minutes at 5 per hour is 2.58333…, which becomes 2.5834.
        gamingSession.PaidMinutes = paidMinutes;
        gamingSession.CreditSpent = creditSpent;

        // Because of the cap, this debit never exceeds the credit read above. A gamer with zero
        // credit is charged zero.
        await this.gamerRepository.AddCreditAsync(gamer, -creditSpent, cancellationToken);

        // credit the hoster with the amount the gamer actually paid.
        if (creditSpent > 0m)
        {
            // If no hoster is found for the rig, the gamer is still charged and nobody is
            // credited.
            hosterId = await this.hosterRepository.FindIdByGamingRigIdAsync(gamingSession.GamingRigId, cancellationToken);
            if (hosterId != null)
                await this.hosterRepository.AddCreditAsync(hosterId, creditSpent, cancellationToken);
        }

        // session-length bonus: exactly one bonus per session, the higher one wins.
        GamerScoreType? scoreType = paidMinutes switch
        {
            > 60 => GamerScoreType.PaidMinutesOver60,
            > 30 => GamerScoreType.PaidMinutesOver30,
            _ => null
        };
        // The thresholds are strict and use the capped paid minutes. Exactly 60 earns the over-30
        // bonus, and exactly 30 earns nothing.
        if (scoreType is not null)
            await this.mediator.Send(new ChangeGamerScoreCommand(gamer, gamingSession, scoreType), cancellationToken);
    }
}
