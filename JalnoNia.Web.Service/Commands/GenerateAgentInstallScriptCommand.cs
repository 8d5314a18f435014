/*
 * Produces a PowerShell install script for a gaming PC's agent. It first runs
 * GenerateAgentConfigurationCommand through the mediator, then fills the placeholders of a
 * template embedded in the assembly. The conf JSON is Base64-encoded and wrapped into lines before
 * insertion. The setup URL is built from the agent update URL option. The script's name derives
 * from the conf's and its expiry is the conf's.
 */
using System.Reflection;
using System.Text;
using JalnoNia._Common.Options;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// The install companion of GenerateAgentConfigurationCommand: a self-contained
/// PowerShell script built from an embedded template that points at the agent
/// installer and carries the conf. The conf is inlined rather than shipped as a
/// second file, so the script's name and lifetime are exactly the conf's.
/// </summary>
public class GenerateAgentInstallScriptCommand(string gamingPCId) : IRequest<GenerateAgentInstallScriptCommandResult>
{
    public string GamingPCId { get; } = gamingPCId;
}

public class GenerateAgentInstallScriptCommandResult
{
    public string FileName { get; set; }
    public string Content { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public class GenerateAgentInstallScriptCommandHandler : IRequestHandler<GenerateAgentInstallScriptCommand, GenerateAgentInstallScriptCommandResult>
{
    private IMediator _mediator;
    private IOptions<AgentConfigurationOptions> _agentConfigurationOptions;

    public GenerateAgentInstallScriptCommandHandler(IMediator mediator, IOptions<AgentConfigurationOptions> agentConfigurationOptions)
    {
        _mediator = mediator;
        _agentConfigurationOptions = agentConfigurationOptions;
    }

    /// <summary>
    /// These constants are substituted verbatim into the template; the setup file name is appended
    /// to the update URL.
    /// </summary>
    private const string SetupFileName = "JalnoNia-win-Setup.exe";
    private const string ServiceName = "JalnoNia.Agent";
    private const string InstallDir = @"C:\TORRARIA\agent";
    private const string ConfigPath = @"C:\Config\JalnoNia.Agent\JalnoNia.Agent.config.json";
    private const string TemplateResourceName = "JalnoNia.Web.Service.Resources.InstallAgent.ps1.template";

    /// <summary>
    /// Each Base64 line in the script holds at most this many characters.
    /// </summary>
    private const int Base64LineLength = 120;

    public async Task<GenerateAgentInstallScriptCommandResult> Handle(GenerateAgentInstallScriptCommand request,
        CancellationToken cancellationToken)
    {
        // Registers the NetBird peer and mints the enrollment token on the way,
        // so generating the script has the same side effects as the conf.
        var configuration = await _mediator.Send(
            new GenerateAgentConfigurationCommand(request.GamingPCId), cancellationToken);

        // GetFileNameWithoutExtension strips ".conf" so only the base name goes into the script
        // name.
        var scriptName = ScriptFileName(Path.GetFileNameWithoutExtension(configuration.FileName));

        var now = DateTime.UtcNow;

        // Replacements run in order; "{{EXPIRES_AT}}" does not match inside "{{EXPIRES_AT_ISO}}"
        // because that placeholder continues with "_ISO" before its braces. TrimEnd('/') keeps
        // exactly one slash before the setup file name. In the ISO format, T and Z are written as
        // literal characters.
        var script = LoadTemplate()
            .Replace("{{RIG_NAME}}", configuration.RigName)
            .Replace("{{ENV_NAME}}", configuration.EnvName)
            .Replace("{{SCRIPT_NAME}}", scriptName)
            .Replace("{{GENERATED_AT}}", now.ToString("yyyy-MM-dd HH:mm"))
            .Replace("{{EXPIRES_AT}}", configuration.ExpiresAt.ToString("yyyy-MM-dd HH:mm"))
            .Replace("{{EXPIRES_AT_ISO}}", configuration.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ"))
            .Replace("{{SETUP_URL}}", _agentConfigurationOptions.Value.AgentUpdateUrl.TrimEnd('/') + "/" + SetupFileName)
            .Replace("{{SERVICE_NAME}}", ServiceName)
            .Replace("{{INSTALL_DIR}}", InstallDir)
            .Replace("{{CONFIG_PATH}}", ConfigPath)
            .Replace("{{CONFIG_BASE64}}", ToWrappedBase64(configuration.Content));

        // The '\n' separators from ToWrappedBase64 are also turned into CRLF by the normalization
        // below.
        return new GenerateAgentInstallScriptCommandResult
        {
            FileName = scriptName,
            // Line endings are normalized, then written as CRLF for the script.
            Content = script.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            ExpiresAt = configuration.ExpiresAt
        };
    }

    /// <summary>
    /// e.g. "QuabeTec-Gaming-3Q" becomes "Install-QuabeTec-Gaming-3Q.ps1".
    /// </summary>
    public static string ScriptFileName(string configBaseName) => $"Install-{configBaseName}.ps1";

    private static string LoadTemplate()
    {
        // The resource name must match the template's embedded path in this assembly; a mismatch
        // surfaces as the InvalidOperationException below.
        var assembly = Assembly.GetExecutingAssembly();

        using var stream = assembly.GetManifestResourceStream(TemplateResourceName)
                           ?? throw new InvalidOperationException(
                               $"Embedded resource {TemplateResourceName} is missing.");

        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }

    private static string ToWrappedBase64(string value)
    {
        // UTF-8 bytes of the JSON, e.g. 300 ASCII characters become 400 Base64 characters.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        // Capacity is the encoded length plus one newline per full line plus slack, e.g. 400 + 3 +
        // 2 = 405.
        var builder = new StringBuilder(encoded.Length + encoded.Length / Base64LineLength + 2);

        // e.g. 400 characters give offsets 0, 120, 240 and 360: three full lines and a final
        // 40-character line, joined by '\n' with none trailing. Empty input yields an empty
        // string.
        for (var offset = 0; offset < encoded.Length; offset += Base64LineLength)
        {
            if (offset > 0)
            {
                builder.Append('\n');
            }

            builder.Append(encoded, offset, Math.Min(Base64LineLength, encoded.Length - offset));
        }

        return builder.ToString();
    }
}
