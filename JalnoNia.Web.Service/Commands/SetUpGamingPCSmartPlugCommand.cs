/*
 * Sets up a machine's smart plug through the provisioning service and returns the plug together
 * with its broker settings for the hoster. An event log entry is added only when provisioning
 * reports that it created the plug. Repeat calls therefore return the plug and settings without
 * logging again. SaveChangesAsync runs on every call, whether or not a log entry was added.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using JalnoNia.Web.Service.SmartPlugs.Broker;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public record SetUpGamingPCSmartPlugCommand(string GamingPCId) : IRequest<SetUpGamingPCSmartPlugResult>;

/// <param name="Settings">The plug's broker settings for the hoster.</param>
public sealed record SetUpGamingPCSmartPlugResult(SmartPlug Plug, SmartPlugMqttSettings Settings);

public class SetUpGamingPCSmartPlugCommandHandler(IUnitOfWork unitOfWork, SmartPlugProvisioning provisioning)
    : IRequestHandler<SetUpGamingPCSmartPlugCommand, SetUpGamingPCSmartPlugResult>
{
    public async Task<SetUpGamingPCSmartPlugResult> Handle(SetUpGamingPCSmartPlugCommand request, CancellationToken cancellationToken)
    {
        var (plug, settings, plugCreated) = await provisioning.EnsureAsync(request.GamingPCId, cancellationToken);

        // Only the first set-up is recorded.
        if (plugCreated)
        {
            // The log is tied to the machine's rig through the id looked up here as well as to the
            // machine itself.
            var gamingRigId = await unitOfWork.GetRepository<GamingRigRepository>()
                .FindIdByGamingPcIdAsync(request.GamingPCId, cancellationToken);

            await unitOfWork.GetRepository<SmartPlugRepository>().AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The hoster set up the machine's smart plug in the portal; it waits for the plug to connect to our broker.",
                GamingPCId = request.GamingPCId,
                GamingRigId = gamingRigId
            }, cancellationToken);
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);
        return new SetUpGamingPCSmartPlugResult(plug, settings);
    }
}
