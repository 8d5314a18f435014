/*
 * Power-cycles a gaming rig through its Shelly smart plug by sending a switch-off command to a
 * Shelly cloud server. Handle loads the rig, refuses when the server or key is missing or when
 * three consecutive attempts have already been used, and otherwise calls ResetShellyAsync. Every
 * outcome except a missing rig becomes an event log through RecordAsync, which saves the unit of
 * work. The attempt counter and last-reset time change only when the plug call succeeds.
 */
using System.Text;
using System.Text.Json;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

public record ShellyResetCommand(string GamingRigId) : IRequest;

public class ShellyResetCommandHandler : IRequestHandler<ShellyResetCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IOptions<ShellyOptions> _shellyOptions;

    private readonly ILogger<ShellyResetCommandHandler> _logger;
    private readonly IHttpClientFactory _httpClientFactory;

    public ShellyResetCommandHandler(
        IUnitOfWork unitOfWork,
        IOptions<ShellyOptions> shellyOptions,
        ILogger<ShellyResetCommandHandler> logger,
        IHttpClientFactory httpClientFactory)
    {
        _unitOfWork = unitOfWork;
        _shellyOptions = shellyOptions;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Fetched from the unit of work on each access instead of being stored in a field.
    /// </summary>
    private GamingRigRepository gamingRigRepository =>
        _unitOfWork.GetRepository<GamingRigRepository>();

    public async Task Handle(ShellyResetCommand request, CancellationToken cancellationToken)
    {
        var gamingRig = await gamingRigRepository
            .FindAsync(request.GamingRigId, false, cancellationToken);

        // A missing rig ends the request with a log line only, because an event log needs the
        // rig's GamingPCId.
        if (gamingRig == null)
        {
            _logger.LogError(
                "GamingRig {GamingRigId} not found; smart plug reset skipped.",
                request.GamingRigId);
            return;
        }

        var shellyOptions = _shellyOptions.Value;

        if (string.IsNullOrWhiteSpace(shellyOptions.Server) ||
            string.IsNullOrWhiteSpace(shellyOptions.AuthKey))
        {
            // Do NOT record a reset attempt against a plug that was never configured.
            // It doesn't cost us the max-resets limit, and it leaves
            // an honest explanation for anyone looking at why a machine wouldn't boot.
            _logger.LogError(
                "Shelly server or auth_key is not configured on this host; GamingRig {GamingRigId} was not reset.",
                gamingRig.Id);
            await RecordAsync(gamingRig, EventLogSeverity.CRITICAL,
                "Smart plug reset could not be attempted: the smart plug is not configured on " +
                "this server. The machine is still running.", cancellationToken);
            return;
        }

        // The counter is raised only after a successful plug call, so failed HTTP calls never use
        // up one of the three allowed attempts.
        if (gamingRig.ConsecutiveShellyResetAttempts >= 3)
        {
            _logger.LogWarning("GamingRig {GamingRigId} failed to boot after smart plug reset.", gamingRig.Id);
            await RecordAsync(gamingRig, EventLogSeverity.CRITICAL,
                $"Smart plug reset not attempted: the machine already failed to come back after " +
                $"{3} resets and needs looking at.", cancellationToken);
            return;
        }

        // Example: a counter of 1 gives attempt 2, which ResetShellyAsync uses as its multiplier,
        // so toggle_after becomes 20.
        var attempt = gamingRig.ConsecutiveShellyResetAttempts + 1;
        if (await ResetShellyAsync(gamingRig, shellyOptions, attempt, cancellationToken))
        {
            // These are set before RecordAsync so that its SaveChangesAsync call comes after the
            // rig changes.
            gamingRig.ConsecutiveShellyResetAttempts = attempt;
            gamingRig.LastShellyPlugReset = DateTime.UtcNow;
            await RecordAsync(gamingRig, EventLogSeverity.INFO,
                $"Smart plug switched off, the machine is powering down (attempt {attempt}/" +
                $"{3}).", cancellationToken);
        }
        else
        {
            await RecordAsync(gamingRig, EventLogSeverity.CRITICAL,
                $"Smart plug reset failed (attempt {attempt}/" +
                $"{3}). The machine is still running.", cancellationToken);
        }
    }

    private async Task RecordAsync(GamingRig gamingRig, EventLogSeverity severity,
        string description, CancellationToken cancellationToken)
    {
        await gamingRigRepository.AddEventLogAsync(new EventLog
        {
            Severity = severity,
            Created = DateTime.UtcNow,
            Description = description,
            GamingRigId = gamingRig.Id,
            GamingPCId = gamingRig.GamingPCId
        }, cancellationToken);
        // Each event is saved as soon as it is added, so every branch of Handle ends with one
        // save.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    private async Task<bool> ResetShellyAsync(GamingRig gamingRig,
        ShellyOptions shellyOptions, int multiplier, CancellationToken cancellationToken)
    {
        // The auth key travels in the query string. The payload turns the plug off and sets
        // toggle_after to 10 times the attempt number, so later attempts keep the machine
        // unpowered longer: attempt 3 gives 30.
        var url = $"{shellyOptions.Server}/v2/devices/api/set/switch?auth_key={shellyOptions.AuthKey}";
        var payload = new { id = gamingRig.ShellyId, on = false, toggle_after = 10 * multiplier };
        var json = JsonSerializer.Serialize(payload);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var httpClient = _httpClientFactory.CreateClient();
        try
        {
            var response = await httpClient.PostAsync(url, content, cancellationToken);
            // The body is read before the status check so that a failing response's payload can be
            // logged.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Shelly reset successful for GamingRig {GamingRigId}", gamingRig.Id);
                return true;
            }
            _logger.LogError("Shelly reset failed for GamingRig {GamingRigId}. Status: {StatusCode}, Payload: {Payload}",
                gamingRig.Id, response.StatusCode, body);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Shelly reset failed for GamingRig {GamingRigId}.", gamingRig.Id);
        }
        return false;
    }
}
