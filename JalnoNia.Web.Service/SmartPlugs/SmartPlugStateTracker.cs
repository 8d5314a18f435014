using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>Records what is learnt about a smart plug: its identity, its settings, whether it powers its machine.</summary>
public class SmartPlugStateTracker(IUnitOfWork unitOfWork, ISmartPlugDriver driver, ILogger<SmartPlugStateTracker> logger)
{
    /// <summary>
    /// Asks the plug for its settings and identity and records on the (tracked) plug the settings it fails; the caller
    /// saves. A plug that does not answer keeps what was recorded before.
    /// </summary>
    public async Task CheckConfigAsync(SmartPlug plug, CancellationToken cancellationToken)
    {
        var issues = await driver.GetConfigIssuesAsync(plug, cancellationToken);
        if (issues is null)
        {
            logger.LogWarning("The smart plug of GamingPC {GamingPCId} did not answer the config check", plug.GamingPCId);
            return;
        }

        if (await driver.GetDeviceInfoAsync(plug, cancellationToken) is { } info)
        {
            plug.DeviceId = info.Mac ?? plug.DeviceId;
            plug.Model = info.Model ?? plug.Model;
            plug.Firmware = info.Firmware ?? plug.Firmware;
        }

        plug.ConfigIssues = issues.ToList();
        plug.ConfigCheckedAt = DateTime.UtcNow;
        logger.LogInformation("Config check of the smart plug of GamingPC {GamingPCId}: {Issues}",
            plug.GamingPCId, issues.Count == 0 ? "no issues" : string.Join(", ", issues));
    }

    /// <summary>Records whether the machine's agent saw the plug cut its power.</summary>
    public Task<bool> RecordVerificationAsync(string gamingPCId, bool plugPowersRig, CancellationToken cancellationToken) =>
        unitOfWork.GetRepository<SmartPlugRepository>().RecordVerificationAsync(gamingPCId, plugPowersRig, cancellationToken);
}
