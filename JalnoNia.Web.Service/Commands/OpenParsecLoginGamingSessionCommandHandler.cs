/*
 * Tries to start the current gamer's pending gaming session by logging into Parsec on the assigned
 * rig through an agent command, then records the outcome. Handle finds the gamer, loads the
 * session with its rig and PC, and returns early or throws based on the session state. For other
 * states it calls LoginToParsec, which decrypts the password and sends the login command under a
 * timeout. A success moves the session to ACTIVE. A request for extra confirmation moves it to a
 * pending state. Wrong credentials or any other error write a warning EventLog and then throw.
 */
using JalnoNia._Common;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Constants;
using MediatR;
using Microsoft.Extensions.Logging;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Dto;
using JalnoNia.User.Contract;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using System.Text.Json;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Represents command handler for <see cref="OpenParsecLoginGamingSessionCommand"/>.
/// </summary>
public class OpenParsecLoginGamingSessionCommandHandler : IRequestHandler<OpenParsecLoginGamingSessionCommand, GamingSession>
{
    private readonly CurrentUser _user;
    private readonly ILogger<OpenParsecLoginGamingSessionCommandHandler> _logger;
    /// <summary>
    /// Decrypts ParsecPassword, so the client must send it RSA-encrypted with OAEP SHA-1 padding
    /// and Base64Url-encoded.
    /// </summary>
    private readonly RSA _rsa;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMediator _mediator;

    #region Properties

    /// <summary>
    /// Each access asks the unit of work for the repository, so all three share its change tracking
    /// and the transactions opened by ExecuteInTransactionAsync.
    /// </summary>
    private GamerRepository gamerRepository => _unitOfWork.GetRepository<GamerRepository>();
    private EventLogRepository eventLogRepository => _unitOfWork.GetRepository<EventLogRepository>();
    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="OpenParsecLoginGamingSessionCommandHandler"/> class.
    /// </summary>
    /// <param name="user">Current user.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="rsa">RSA instance.</param>
    /// <param name="unitOfWork">Unit of Work.</param>
    /// <param name="mediator">Mediator instance.</param>
    public OpenParsecLoginGamingSessionCommandHandler(
        CurrentUser user,
        ILogger<OpenParsecLoginGamingSessionCommandHandler> logger,
        RSA rsa,
        IUnitOfWork unitOfWork,
        IMediator mediator)
    {
        _user = user;
        _logger = logger;
        _rsa = rsa;
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    #endregion

    /// <inheritdoc />
    public async Task<GamingSession> Handle(OpenParsecLoginGamingSessionCommand request, CancellationToken cancellationToken)
    {
        // The current user's Id is matched against the gamer's Firebase id; with no match the
        // handler stops before touching any session.
        var gamer = await gamerRepository.GetGamerByFirebaseIdAsync(_user.Id, cancellationToken)
                    ?? throw new GamerNotFoundException();

        // The three parts are checked in order, so a missing session is reported before a missing
        // rig, and a missing rig before a missing PC.
        var (gamingSession, gamingRig, gamingPc) = await gamingSessionRepository.GetGamingSessionByGamerIdForEditAsync(gamer.Id, cancellationToken);
        if (gamingSession is null)
        {
            throw new NoOpenedGamingSessionException();
        }

        if (gamingRig is null)
        {
            throw new GamingRigNotFoundException();
        }

        if (gamingPc is null)
        {
            throw new GamingPCNotFoundException();
        }

        // An already ACTIVE session is returned unchanged, so repeating the command does not log
        // in to Parsec again.
        if (gamingSession.State is GamingSessionState.ACTIVE)
        {
            return gamingSession;
        }

        // A TERMINATED session counts as no open session. Any other state, including a pending
        // confirmation, goes on to attempt the login.
        if (gamingSession.State is GamingSessionState.TERMINATED)
        {
            throw new NoOpenedGamingSessionException();
        }

        var loginToParsecResult = await LoginToParsec(request, gamingPc, gamingRig);
        // If the agent reports the rig's own VM and the session is already marked as a successful
        // Parsec login, nothing is changed or published.
        if (loginToParsecResult.VMName == gamingRig.VmName && gamingSession.IsParsecLoginSuccessful())
        {
            return gamingSession;
        }

        if (loginToParsecResult.Success)
        {
            // Start gaming session
            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                // Update gaming session
                gamingSession.State = GamingSessionState.ACTIVE;
                gamingSession.LastUpdate = DateTime.UtcNow;
                gamingSession.Started = DateTime.UtcNow;
                gamingSession.NextCheck = DateTime.UtcNow.AddMinutes(1);
                // Timers start from the login time: for example, with MaximumLengthPaidMinutes of
                // 90, NextCheck is one minute from now and PlannedTermination is 90 minutes from
                // now.
                gamingSession.PlannedTermination = DateTime.UtcNow.AddMinutes(gamingSession.MaximumLengthPaidMinutes);

                // The new state is saved before the success event is published, so handlers of the
                // event see the session as ACTIVE.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Publish success event
                await _mediator.Publish(new ParsecLoginGamerSuccessEvent(gamer.Id, gamingSession.Id, gamingRig.Id, gamingPc.Id), cancellationToken);

                return gamingSession;
            }, cancellationToken);
        }

        // The Error string is compared exactly; any other value falls through to the branches
        // below.
        if (loginToParsecResult.Error == "ADDITIONAL_CONFIRMATION_REQUIRED")
        {
            // Requires email verification
            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                // The session is neither started nor timed here; a later call of this command
                // retries the login, because this state passes the checks above.
                gamingSession.State = GamingSessionState.PARSEC_LOGIN_CONFIRMATION_PENDING;
                gamingSession.LastUpdate = DateTime.UtcNow;

                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Publish success event (but requires confirmation)
                await _mediator.Publish(new ParsecLoginGamerSuccessConfirmEmailEvent(gamer.Id, gamingSession.Id, gamingRig.Id, gamingPc.Id), cancellationToken);

                return gamingSession;
            }, cancellationToken);
        }

        if (loginToParsecResult.Error == "INVALID_PARSEC_CREDENTIALS")
        {
            // Wrong credentials
            await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                // Only LastUpdate changes, so the session keeps its state and the gamer can retry
                // with other credentials.
                gamingSession.LastUpdate = DateTime.UtcNow;
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                var eventLog = new EventLog
                {
                    Severity = EventLogSeverity.WARNING,
                    Created = DateTime.UtcNow,
                    Description = "The gamer entered incorrect Parsec credentials.",
                    GamingSessionId = gamingSession.Id,
                    GamerId = gamer.Id,
                    GamingRigId = gamingRig.Id,
                    GamingPCId = gamingPc.Id
                };

                await eventLogRepository.AddAsync(eventLog, cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }, cancellationToken);

            // The exception is thrown after the transaction delegate has completed, so the warning
            // log is written before the caller sees the failure.
            throw new InvalidParsecCredentialsException();
        }

        // Other error
        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingSession.LastUpdate = DateTime.UtcNow;
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            var eventLog = new EventLog
            {
                Severity = EventLogSeverity.WARNING,
                Created = DateTime.UtcNow,
                Description = "The login to Parsec failed due to an unknown error.",
                GamingSessionId = gamingSession.Id,
                GamerId = gamer.Id,
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingPc.Id,
                Metadata =
                [
                    new Metadata
                    {
                        // A null Error is stored as a fixed placeholder text, so the metadata
                        // value is never null.
                        Key = "parsecErrorMessage",
                        Value = loginToParsecResult.Error ?? "No error detail sent"
                    }
                ]
            };

            await eventLogRepository.AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

        try
        {
            // The whole agent result is serialized for the log; if serialization throws, only its
            // Error field is logged.
            var eventMsg = JsonSerializer.Serialize(loginToParsecResult);
            _logger.LogError("Parsec login failed. Result [{commandResult}]", eventMsg);
        }
        catch
        {
            _logger.LogError("Parsec login failed. Error [{Error}]", loginToParsecResult.Error);
        }

        throw new LoginToParsecFailedException();
    }

    /// <summary>
    /// Attempts to log in to Parsec on the gaming rig using the provided gamer credentials and returns the agent's login result.
    /// </summary>
    /// <param name="request">Open Parsec login gaming session parameters.</param>
    /// <param name="gamingPc">Gaming PC.</param>
    /// <param name="gamingRig">Gaming rig.</param>
    /// <returns><i>LoginToParsecAgentCommandResult</i></returns>
    private async Task<LoginToParsecAgentCommandResult> LoginToParsec(OpenParsecLoginGamingSessionCommand request, GamingPC gamingPc, GamingRig gamingRig)
    {
        // Only this timeout can cancel the agent call; Handle's cancellationToken is not passed
        // into this method.
        using var cts = new CancellationTokenSource(Constants.ParsecLoginTimeout);
        LoginToParsecAgentCommandResult? result;
        try
        {
            // These checks throw ArgumentNullException inside the try, so the bare catch below
            // reports them as ServiceUnavailableException.
            ArgumentNullException.ThrowIfNull(gamingPc.Id);
            ArgumentNullException.ThrowIfNull(gamingRig.VmName);
            ArgumentNullException.ThrowIfNull(gamingRig.VmPassword);

            // The decrypted bytes are read as UTF-8 to recover the plain password sent to the
            // agent.
            var decrypted = _rsa.Decrypt(Base64UrlEncoder.DecodeBytes(request.ParsecPassword), RSAEncryptionPadding.OaepSHA1);
            var parsecPasswordOriginal = Encoding.UTF8.GetString(decrypted);

            var loginCmd = new LoginParsecUserAgentCommand(gamingPc.Id, new LoginParsecUserInputDto
            {
                VMName = gamingRig.VmName,
                VMPassword = gamingRig.VmPassword,
                ParsecEmail = request.ParsecEmail,
                ParsecPassword = parsecPasswordOriginal
            });

            // Only the first reply is used. A reply of another type becomes null through the "as"
            // cast, and so does an empty reply.
            result = (await _mediator.Send(loginCmd, cts.Token)).FirstOrDefault() as LoginToParsecAgentCommandResult;
        }
        catch (OperationCanceledException)
        {
            // The timeout cancelling the call surfaces as OperationCanceledException and is
            // reported as a Parsec login timeout.
            throw new LoginToParsecTimeoutException();
        }
        catch
        {
            throw new ServiceUnavailableException();
        }

        // A missing or mismatched reply is treated as a failed login, not as an unavailable
        // service.
        if (result is null)
        {
            throw new LoginToParsecFailedException();
        }

        return result;
    }
}
