/*
 * Applies an agent's check report to its GamingPC record, which is loaded for update. It logs an
 * error when the agent could not clear UWF exclusions. It merges the reported checks into the
 * stored status and may switch an ENROLLING rig to MTLS. It passes any smart plug verification
 * result on to the tracker. The initial setup advancer is fed the boolean entries of the JSON
 * returned by the merge, not the report's own dictionary. One save at the end commits the changes.
 */
using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

public class CheckReportHandler :
    BareMetalReportHandler<CheckReportStatusMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly InitialSetupAdvancer initialSetupAdvancer;
    private readonly SmartPlugStateTracker smartPlugStateTracker;
    private readonly ILogger<CheckReportHandler> logger;

    public CheckReportHandler(
        IUnitOfWork unitOfWork,
        InitialSetupAdvancer initialSetupAdvancer,
        SmartPlugStateTracker smartPlugStateTracker,
        ILogger<CheckReportHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.initialSetupAdvancer = initialSetupAdvancer;
        this.smartPlugStateTracker = smartPlugStateTracker;
        this.logger = logger;
    }

    protected override async Task HandleAsync(
        CheckReportStatusMessage statusMessage,
        CancellationToken cancellationToken)
    {
        var gamingPcRepository =
            this.unitOfWork.GetRepository<GamingPCRepository>();
        var gamingPC = await gamingPcRepository.GetForUpdateAsync(
            statusMessage.AgentId,
            cancellationToken);
        // An unknown agent gives a warning and returns. Nothing is merged or saved.
        if (gamingPC == null)
        {
            this.logger.LogWarning(
                "GamingPC with AgentId = {AgentId} not found in database",
                statusMessage.AgentId);
            return;
        }

        // Only an explicit false for this check raises the error; a missing key or true stays
        // silent. Processing continues either way, so the failed result is still merged.
        if (statusMessage.PerformedChecks
                ?.TryGetValue("UwfExclusionsClean.ps1", out var cleaned) == true
            && !cleaned)
        {
            this.logger.LogError(
                "Agent {AgentId} could not clear UWF exclusions. GamingPCId = {GamingPCId}, RigState: {State}. Inspect the rig's check log and treat the machine as compromised until it is clean.",
                statusMessage.AgentId,
                gamingPC.Id,
                gamingPC.State);
        }
        // A report without checks merges an empty dictionary instead of passing null.
        var merged = await gamingPcRepository.MergeStatusAsync(
            gamingPC,
            statusMessage.PerformedChecks ?? new Dictionary<string, bool>(),
            cancellationToken);

        // TpmBusCertProvisioned marks a finished self-enrollment of a rig
        // flagged ENROLLING.
        if (gamingPC?.BusAuthMode == BusAuthMode.ENROLLING
            && gamingPC.BusCertThumbprint != null
            && statusMessage.PerformedChecks
                    ?.GetValueOrDefault("TpmBusCertProvisioned") == true)
        {
            // All three conditions must hold: the rig is ENROLLING, it already has a thumbprint,
            // and the report says TpmBusCertProvisioned is true. The change is persisted by the
            // save at the end.
            gamingPC.BusAuthMode = BusAuthMode.MTLS;
            this.logger.LogInformation(
                "Rig reported a provisioned TPM bus certificate while flagged ENROLLING; setting BusAuthMode back to MTLS. GamingPCId = {GamingPCId}",
                gamingPC.Id);
        }

        // The plug result is forwarded whether it is true or false. If the key is absent, the
        // tracker is not called.
        if (statusMessage.PerformedChecks?.TryGetValue(
                "SmartPlugPowersRig",
                out var plugPowersRig) == true)
        {
            await this.smartPlugStateTracker.RecordVerificationAsync(
                gamingPC.Id,
                plugPowersRig,
                cancellationToken);
        }

        // Keeps only the merged JSON properties whose value is a JSON boolean and drops every
        // other kind. For example, {"A":true,"B":"x","C":false} becomes {A: true, C: false}. A
        // null merge result gives an empty dictionary.
        var performedChecks = merged == null
            ? new Dictionary<string, bool>()
            : merged.RootElement.EnumerateObject()
                .Where(property =>
                    property.Value.ValueKind == JsonValueKind.False ||
                    property.Value.ValueKind == JsonValueKind.True)
                .ToDictionary(
                    property => property.Name,
                    property => property.Value.GetBoolean());

        await this.initialSetupAdvancer.AdvanceAsync(
            statusMessage.AgentId,
            performedChecks,
            cancellationToken);

        // The merged status and any BusAuthMode change are committed together by this one save.
        await this.unitOfWork.SaveChangesAsync(cancellationToken);
        this.logger.LogInformation(
            "GamingPC status updated. GamingPCId = {GamingPCId}",
            gamingPC.Id);
    }
}
