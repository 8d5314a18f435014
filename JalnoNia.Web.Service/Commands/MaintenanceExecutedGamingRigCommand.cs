/*
 * Applies the outcome of a VM maintenance action to a gaming rig. The command carries the rig, its
 * PC and the action result. The handler matches the result's success flag and its Action string
 * against VMCreated or VMDeleted, sets the matching rig state and LastUpdate, and adds an event
 * log through the injected repository. Any other Action value leaves the rig unchanged and adds no
 * log, and the handler itself does not save.
 */
using JalnoNia.Web.Domain;
using JalnoNia._Common.CommandResults;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class MaintenanceExecutedGamingRigCommand : IRequest<GamingRig>
{
    /// <summary>
    /// These are private fields exposed only through read-only properties, so the rig, PC and
    /// result references cannot be replaced after construction.
    /// </summary>
    GamingRig gamingRig;
    GamingPC gamingPC;
    VMActionResult actionResult;

    public MaintenanceExecutedGamingRigCommand(GamingRig gamingRig, GamingPC gamingPC, VMActionResult actionResult)
    {
        this.gamingRig = gamingRig;
        this.gamingPC = gamingPC;
        this.actionResult = actionResult;
    }

    public GamingRig GamingRig => gamingRig;
    public GamingPC GamingPC => gamingPC;
    public VMActionResult ActionResult => actionResult;
}

public class MaintenanceExecutedGamingRigCommandHandler
    : IRequestHandler<MaintenanceExecutedGamingRigCommand, GamingRig>
{
    private GamingRigRepository _repository;

    /// <summary>
    /// The handler takes GamingRigRepository directly instead of resolving it through a unit of
    /// work.
    /// </summary>
    public MaintenanceExecutedGamingRigCommandHandler(GamingRigRepository repository)
    {
        _repository = repository;
    }

    public async Task<GamingRig> Handle(MaintenanceExecutedGamingRigCommand request, CancellationToken cancellationToken)
    {
        // VMCreated success gives AVAILABLE and VMCreated failure gives VM_CREATE_FAILED.
        // VMDeleted success gives INACTIVE and VMDeleted failure gives VM_DELETE_FAILED. The
        // string comparison is exact and case-sensitive, so an Action of "vmcreated" matches none
        // of the four branches.
        if (request.ActionResult.Success && request.ActionResult.Action == "VMCreated")
        {
            request.GamingRig.State = Domain.Enums.GamingRigState.AVAILABLE;
            request.GamingRig.LastUpdate = DateTime.UtcNow;
            await _repository.AddEventLogAsync(
            new EventLog
            {
                Severity = Domain.Enums.EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The VM was deleted and successfully created again. The gaming rig is now active.",
                GamingPCId = request.GamingPC.Id,
                GamingRigId = request.GamingRig.Id
            }, cancellationToken);


        }
        else if (!request.ActionResult.Success && request.ActionResult.Action == "VMCreated")
        {
            // Failure logs attach the result's Message under the key error, and fall back to
            // "Unknown error" when Message is null.
            request.GamingRig.State = Domain.Enums.GamingRigState.VM_CREATE_FAILED;
            request.GamingRig.LastUpdate = DateTime.UtcNow;

            await _repository.AddEventLogAsync(
            new EventLog
            {
                Severity = Domain.Enums.EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The VM for this gaming rig failed to be created.",
                GamingPCId = request.GamingPC.Id,
                GamingRigId = request.GamingRig.Id,
                Metadata = new List<Metadata>
                {
                    new Metadata{ Key = "error", Value = request.ActionResult.Message ?? "Unknown error" }
                }
            }, cancellationToken);

        }
        else if (request.ActionResult.Success && request.ActionResult.Action == "VMDeleted")
        {
            // A successful delete leaves the rig INACTIVE rather than available; only a successful
            // VMCreated result makes it AVAILABLE again.
            request.GamingRig.State = Domain.Enums.GamingRigState.INACTIVE;
            request.GamingRig.LastUpdate = DateTime.UtcNow;

            await _repository.AddEventLogAsync(
            new EventLog
            {
                Severity = Domain.Enums.EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The VM for this gaming rig was successfully deleted but the maintenance of the gaming PC failed after. The gaming rig is now inactive.",
                GamingPCId = request.GamingPC.Id,
                GamingRigId = request.GamingRig.Id
            }, cancellationToken);

        }
        else if (!request.ActionResult.Success && request.ActionResult.Action == "VMDeleted")
        {
            request.GamingRig.State = Domain.Enums.GamingRigState.VM_DELETE_FAILED;
            request.GamingRig.LastUpdate = DateTime.UtcNow;

            await _repository.AddEventLogAsync(
            new EventLog
            {
                Severity = Domain.Enums.EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The VM for this gaming rig failed to be deleted.",
                GamingPCId = request.GamingPC.Id,
                GamingRigId = request.GamingRig.Id,
                Metadata = new List<Metadata>
                {
                    new Metadata{ Key = "error", Value = request.ActionResult.Message ?? "Unknown error" }
                }
            }, cancellationToken);

        }

        // The same instance passed in the command is returned, whether or not a branch matched.
        return request.GamingRig;
    }
}
