/*
 * Builds the JSON configuration a gaming PC's agent needs. It loads the PC and requires exactly
 * one non-deleted rig whose internal name has the PC-{number} form. It then issues an enrollment
 * token and registers the rig with NetBird through the mediator, and assembles the document. Most
 * values pass through SecretProtector.Encrypt, while the telemetry switch and service name, the
 * rig name and the Wazuh address stay plain. The result carries file name, indented JSON, rig and
 * environment names and the token expiry, which the install-script command reuses.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using JalnoNia._Common.Security;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Options;
using JalnoNia._Common.Options;

namespace JalnoNia.Web.Service.Commands;

public class GenerateAgentConfigurationCommand(string gamingPCId) : IRequest<GenerateAgentConfigurationCommandResult>
{
    public string GamingPCId { get; } = gamingPCId;
}

/// <summary>
/// ExpiresAt is computed from the token handler's lifetime at generation time, not read back from
/// the token.
/// </summary>
public class GenerateAgentConfigurationCommandResult
{
    public string FileName { get; set; }
    public string Content { get; set; }
    public string RigName { get; set; }
    public string EnvName { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public partial class GenerateAgentConfigurationCommandHandler : IRequestHandler<GenerateAgentConfigurationCommand, GenerateAgentConfigurationCommandResult>
{
    private IUnitOfWork _unitOfWork;
    private IMediator _mediator;
    private IOptions<AgentConfigurationOptions> _agentConfigurationOptions;

    public GenerateAgentConfigurationCommandHandler(IUnitOfWork unitOfWork, IMediator mediator, IOptions<AgentConfigurationOptions> agentConfigurationOptions)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
        _agentConfigurationOptions = agentConfigurationOptions;
    }

    private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();
    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

    private AgentConfigurationOptions options => _agentConfigurationOptions.Value;

    /// <summary>
    /// The "PC-{nr}" convention on a rig's internal name, presented
    /// as "QuabeTec-Gaming-{nr}".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^PC-(\d+)$")]
    private static partial System.Text.RegularExpressions.Regex RigNrRegex();

    /// <summary>
    /// File name without the ".conf" suffix, e.g. "QuabeTec-Gaming-1Q", derived
    /// purely from the rig's internal name and the environment, null when the
    /// name doesn't match the convention.
    /// </summary>
    public static string FileBaseName(string rigInternalName, string envName)
    {
        // A null name is matched as the empty string, which fails the pattern and yields null.
        var match = RigNrRegex().Match(rigInternalName ?? string.Empty);
        
        if (match == null || !match.Success)
        {
            return null;
        }

        // e.g. "PC-07" with env "q" gives "QuabeTec-Gaming-7Q": int.Parse drops the leading zero
        // and the env is upper-cased.
        return $"QuabeTec-Gaming-{int.Parse(match.Groups[1].Value)}{envName.ToUpperInvariant()}";
    }

    public async Task<GenerateAgentConfigurationCommandResult> Handle(GenerateAgentConfigurationCommand request,
        CancellationToken cancellationToken)
    {
        // A PC that is not found becomes GamingPCNotFoundException instead of a null.
        var gamingPc = await gamingPcRepository.FindAsync(request.GamingPCId, cancellationToken: cancellationToken) 
                       ?? throw new _Common.Exceptions.GamingPCNotFoundException();

        // Reads at most two non-deleted rigs sorted by internal name, which is enough to tell
        // none, one and several apart.
        var gamingRigs = await gamingRigRepository.GetListAsync(JalnoNia._Common.Enums.GamingRigSort.internalName, 0, 2, gamingPc.Id, includeDeleted: false, cancellationToken);

        // A unit must resolve to exactly one rig to be told apart from the
        // others; a second rig would make the file name ambiguous.
        if (gamingRigs.Count != 1)
        {
            throw new _Common.Exceptions.SingleGamingRigRequiredException();
        }

        var gamingRig = gamingRigs[0];

        // Same pattern as FileBaseName, but a mismatch throws with the offending name, so
        // FileBaseName below cannot return null for this rig.
        var rigMatch = RigNrRegex().Match(gamingRig.InternalName ?? string.Empty);
        
        if (!rigMatch.Success)
        {
            throw new _Common.Exceptions.InvalidRigInternalNameException(gamingRig.InternalName);
        }

        // The pattern guarantees digits only; a digit run too long for int makes int.Parse throw
        // OverflowException.
        var rigNr = int.Parse(rigMatch.Groups[1].Value);

        // Both mediator sends below are side effects of every conf generation: a token is issued
        // and the rig is registered with NetBird each time.
        var enrollmentToken = await _mediator.Send(new IssueGamingPCEnrollmentTokenCommand(gamingPc.Id), cancellationToken);

        // The expiry is taken from the clock after the token is issued, so it can land slightly
        // later than the token's own expiry.
        var expiresAt = DateTime.UtcNow.Add(GenerateEnrollmentTokenAgentCommandHandler.Lifetime);

        var netBirdSetupKeyResult =
            await _mediator.Send(new RegisterNetBirdRigCommand(gamingRig.Id), cancellationToken);

        // Upper-cased here for the telemetry name and the result; FileBaseName upper-cases its own
        // copy of options.EnvName.
        var envName = options.EnvName.ToUpperInvariant();
        // e.g. rig "PC-3" gives "QuabeTec-Gaming-3".
        var rigName = $"QuabeTec-Gaming-{rigNr}";

        // A per-rig service name keeps each rig's telemetry distinct.
        var telemetryService = $"JalnoNia.Agent.API-{envName}-{rigNr}";

        // The enrollment token is the AMQP password, so the agent connects
        // with it directly.
        var busUri = $"amqp://{options.RabbitMqUser}:{enrollmentToken}@{options.RabbitMqAddress}";

        // Serialized with no naming policy, so property names appear in the JSON exactly as
        // written here, e.g. Bus, TlsServerName, OtlpHeaders.
        var config = new
        {
            Bus = new
            {
                GamingPcId = SecretProtector.Encrypt(gamingPc.Id),
                Uri = SecretProtector.Encrypt(busUri),
                TlsServerName = SecretProtector.Encrypt(options.BusTlsServerName)
            },
            Update = new
            {
                Url = SecretProtector.Encrypt(options.AgentUpdateUrl)
            },
            Telemetry = new
            {
                Enabled = options.TelemetryEnabled,
                OtlpHeaders = SecretProtector.Encrypt(options.TelemetryHeaders),
                ServiceName = telemetryService
            },
            Identity = new
            {
                RigName = rigName
            },
            NetBird = new
            {
                ManagementUrl = SecretProtector.Encrypt(options.NetbirdManagementUrl),
                SetupKey = SecretProtector.Encrypt(netBirdSetupKeyResult.SetupKey)
            },
            Wazuh = new
            {
                Address = options.WazuhAddress
            }
        };

        // Uses the same rig name and env as above, so this equals rigName plus the upper-case env,
        // e.g. "QuabeTec-Gaming-3Q".
        var fileBaseName = FileBaseName(gamingRig.InternalName, options.EnvName);

        // Serialize<object> makes the serializer use the anonymous object's runtime type, so all
        // nested properties are written.
        return new GenerateAgentConfigurationCommandResult
        {
            FileName = fileBaseName + ".conf",
            Content = JsonSerializer.Serialize<object>(config, WriteOptions),
            RigName = rigName,
            EnvName = envName,
            ExpiresAt = expiresAt
        };
    }

    private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
