/*
 * Records a gamer's rating of one of their terminated sessions. The handler first checks the score
 * range, then loads the session and checks ownership, state and any prior rating, all outside a
 * transaction. In one unit-of-work transaction it writes the score, the truncated description and
 * the update time, adds an event log row and saves once. It returns the updated session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Extensions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Gamer-driven rating of a terminated gaming session (0..5). Only the
/// session's own gamer may rate; only terminated sessions qualify; and
/// each session may be rated at most once. The audit trail goes through
/// an EventLog row inside the same transaction as the score write.
/// </summary>
public class RateGamingSessionCommand : IRequest<GamingSession>
{
    public RateGamingSessionCommand(string sessionId, int rating, string ratingDescription)
    {
        this.SessionId = sessionId;
        this.Rating = rating;
        this.RatingDescription = ratingDescription;
    }

    public string SessionId { get; set; }
    public int Rating { get; set; }
    public string RatingDescription { get; set; }
}

public class RateGamingSessionCommandHandler : IRequestHandler<RateGamingSessionCommand, GamingSession>
{
    private CurrentUser user;
    private IUnitOfWork unitOfWork;

    public RateGamingSessionCommandHandler(CurrentUser user, IUnitOfWork unitOfWork)
    {
        this.user = user;
        this.unitOfWork = unitOfWork;
    }

    private EventLogRepository eventLogRepository => this.unitOfWork.GetRepository<EventLogRepository>();
    private GamingSessionRepository gamingSessionRepository
        => this.unitOfWork.GetRepository<GamingSessionRepository>();

    public async Task<GamingSession> Handle(RateGamingSessionCommand request, CancellationToken cancellationToken)
    {
        // The range check runs before any database read, so 6 or -1 fails fast while 0 and 5 are
        // accepted.
        if (request.Rating < 0 || request.Rating > 5)
            throw new InvalidRatingValueException();

        GamingSession? gamingSession = await this.gamingSessionRepository.FindAsync(request.SessionId, false, cancellationToken);
        if (gamingSession == null)
            throw new GamingSessionNotFoundException();
        if (gamingSession.Gamer.FirebaseId != this.user.Id)
            // hide cross-tenant existence by treating "not your session" as 404.
            throw new GamingSessionNotFoundException();
        if (gamingSession.State != GamingSessionState.TERMINATED)
            throw new TerminatedGamingSessionRequiredException();
        // The guard tests for null rather than zero, so a session rated 0 counts as already rated
        // and cannot be rated again.
        if (gamingSession.Rating != null)
            throw new GamingSessionAlreadyRatedException();

        return await this.unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingSession.Rating = request.Rating;
            // The description is cut to Constants.MaxFreeTextLength before storing; the numeric
            // rating is stored as given because it was range-checked above.
            gamingSession.RatingDescription = request.RatingDescription.Truncate(Constants.MaxFreeTextLength);
            gamingSession.LastUpdate = DateTime.UtcNow;

            // The log row links the session, gamer, rig and PC, read through the session's Gamer
            // and GamingRig navigations. For a rating of 4 the description reads "The gamer rated
            // the gaming session: 4/5." with metadata rating = "4".
            await this.eventLogRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Description = $"The gamer rated the gaming session: {request.Rating}/5.",
                GamingSessionId = gamingSession.Id,
                GamerId = gamingSession.Gamer.Id,
                GamingRigId = gamingSession.GamingRig.Id,
                GamingPCId = gamingSession.GamingRig.GamingPCId,
                Metadata = new List<Metadata>
                {
                    new Metadata { Key = "rating", Value = request.Rating.ToString() }
                },
                Created = DateTime.UtcNow
            }, cancellationToken);

            // This single save commits the session changes and the new event log row together.
            await this.unitOfWork.SaveChangesAsync(cancellationToken);

            return gamingSession;
        }, cancellationToken);
    }
}
