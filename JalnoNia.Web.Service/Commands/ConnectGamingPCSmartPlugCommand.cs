using System.Reflection;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

public record ConnectGamingPCSmartPlugCommand(string GamingPCId)
    : IRequest<ConnectGamingPCSmartPlugCommandResult>;

public class ConnectGamingPCSmartPlugCommandResult
{
    public string FileName { get; set; }
    public string Content { get; set; }
}

/// <summary>
/// Reconciles the PC's smart plug and records the download on the Event Log. Returns a PowerShell
/// script, filled with the broker server and credentials, that connects the plug.
/// </summary>
public class ConnectGamingPCSmartPlugCommandHandler(
    CurrentUser user,
    IUnitOfWork unitOfWork,
    SmartPlugProvisioning provisioning,
    IOptions<AgentConfigurationOptions> agentConfigurationOptions
) : IRequestHandler<ConnectGamingPCSmartPlugCommand, ConnectGamingPCSmartPlugCommandResult>
{
    // The PowerShell template lives under Resources/ as a *.ps1.template file rather than a raw
    // string so it keeps its comments, syntax highlighting and is easy to diff. It is an embedded
    // assembly resource with a placeholder per dynamic datum,
    // filled in by plain string substitution.
    private const string TemplateResourceName =
        "JalnoNia.Web.Service.Resources.ConnectSmartPlug.ps1.template";

    private SmartPlugRepository smartPlugRepository => unitOfWork.GetRepository<SmartPlugRepository>();

    public async Task<ConnectGamingPCSmartPlugCommandResult> Handle(ConnectGamingPCSmartPlugCommand request, CancellationToken cancellationToken)
    {
        // An unknown PC throws GamingPCNotFoundException before any reconciliation or event is
        // recorded.
        var gamingPC = await unitOfWork.GetRepository<GamingPCRepository>()
            .FindAsync(request.GamingPCId, false, cancellationToken)
            ?? throw new GamingPCNotFoundException();

        // The agent id the operator sees (on the Event Log tab) lives on the GamingRig, not the
        // GamingPC, so resolve it through the pairing. Recorded on the event whether or not we
        // previously had a plug.
        var gamingRigId = await unitOfWork.GetRepository<GamingRigRepository>()
            .FindIdByGamingPcIdAsync(request.GamingPCId, cancellationToken);

        // Same reconciliation the Smart plug tab runs, fail-fast: never hand out a stale plug.
        var (plug, settings, _) = await provisioning.EnsureAsync(request.GamingPCId, cancellationToken);

        // The "Smart plug" tab of the Event Log, wherever the rig is currently shown.
        await smartPlugRepository.AddEventLogAsync(new EventLog
        {
            Severity = EventLogSeverity.INFO,
            Created = DateTime.UtcNow,
            Description = "An operator downloaded the script that connects the smart plug to our broker.",
            GamingPCId = request.GamingPCId,
            GamingRigId = gamingRigId,
            ManagerFullName = user.Name
        }, cancellationToken);

        // Saved before the script is built, so the download is logged even if loading the template
        // fails afterwards.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // Spaces would split the file name into arguments on the machine the script is run from.
        var rigName = gamingPC.InternalName ?? gamingPC.Code;
        // Only letters, digits and '-' survive. Example: "PC 07/A" gives
        // "Connect-SmartPlug-PC_07_A.ps1".
        var scriptName = $"Connect-SmartPlug-{new string(rigName.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray())}.ps1";

        // The bare form the SmartPlugs.txt key uses; a plug has none before the
        // first successful connection.
        var expectedMac = plug.LegacyCloudId?.Trim().ToUpperInvariant();

        var template = LoadTemplate();

        // {{EXPECTED_MAC}} is not a substring of {{EXPECTED_MAC_TEXT}}, so the order of these two
        // replacements does not matter. With no MAC, the script gets an empty value plus the
        // readable "any" text.
        var script = template
            .Replace("{{RIG_NAME}}", rigName)
            .Replace("{{ENV_NAME}}", agentConfigurationOptions.Value.EnvName)
            .Replace("{{GENERATED_AT}}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"))
            .Replace("{{SCRIPT_NAME}}", scriptName)
            .Replace("{{EXPECTED_MAC_TEXT}}", expectedMac ?? "any (the machine had no plug before)")
            .Replace("{{EXPECTED_MAC}}", expectedMac ?? string.Empty)
            .Replace("{{SERVER}}", settings.Server)
            .Replace("{{USER}}", settings.Username)
            .Replace("{{PASSWORD}}", settings.Password);

        // PowerShell on a Windows operator machine expects CRLF; the template is authored with LF only.
        var content = script.Replace("\r\n", "\n").Replace("\n", "\r\n");

        // FileName is the same value written into the script through {{SCRIPT_NAME}}.
        return new ConnectGamingPCSmartPlugCommandResult
        {
            FileName = scriptName,
            Content = content
        };
    }

    /// <summary>Reads the embedded .ps1.template resource as the raw script body.</summary>
    private static string LoadTemplate()
    {
        // The name must match the default namespace plus the Resources folder path. A missing
        // resource throws instead of returning null.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TemplateResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {TemplateResourceName} is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
