/*
 * Issues the long-lived signed JWT an agent uses for regular bus traffic. It is built like the
 * enrollment token, with the same RSA key, key id and audience, but it stays valid for ten years
 * from the current UTC time. Its scope lets the agent read its own queue and write to its own
 * reply queues and to the shared agent-report and agent-results targets.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common;
using JalnoNia._Common.Security;
using MediatR;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace JalnoNia.Web.Service.Commands;

public class GenerateTokenAgentCommand : IRequest<string>
{
    public GenerateTokenAgentCommand(string agentId)
    {
        this.AgentId = agentId;
    }

    public string AgentId { get; set; }
}

public class GenerateTokenAgentCommandHandler : IRequestHandler<GenerateTokenAgentCommand, string>
{
    private BusSigningKeyProvider busSigningKey;

    public GenerateTokenAgentCommandHandler(BusSigningKeyProvider busSigningKey)
    {
        this.busSigningKey = busSigningKey;
    }

    public async Task<string> Handle(GenerateTokenAgentCommand request, CancellationToken cancellationToken)
    {
        var handler = new JsonWebTokenHandler();
        // authorized to request from web server a token for agents' communication
        var token = handler.CreateToken( new SecurityTokenDescriptor {
            Subject = new ClaimsIdentity(new Claim[]{
                new Claim(ClaimTypes.NameIdentifier, request.AgentId)
            }),
            Expires = DateTime.UtcNow.AddYears(10),
            SigningCredentials = new SigningCredentials(
                new RsaSecurityKey(this.busSigningKey.GetRsa()){KeyId="torraria-rsa-3"},
                SecurityAlgorithms.RsaSha256),
            Audience="torraria_bus_server",
            Claims=new Dictionary<string, object> {
                { "scope", $"torraria_bus_server.read:*/{request.AgentId} torraria_bus_server.write:*/*/{request.AgentId}-reply-* torraria_bus_server.write:*/*/agent-report torraria_bus_server.write:*/*/agent-results" },
            },
        });
        return token;
    }
}
