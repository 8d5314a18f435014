/*
 * Issues a short-lived signed JWT that lets an agent enroll over the message bus. The handler
 * builds a fresh token on each call from the agent id and signs it with the RSA key from
 * BusSigningKeyProvider. It returns the compact token string without touching storage. The scope
 * allows only writing to the agent-enroll target and configuring and reading the agent's own
 * enroll-reply queues.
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

public class GenerateEnrollmentTokenAgentCommand : IRequest<string>
{
    public GenerateEnrollmentTokenAgentCommand(string agentId)
    {
        this.AgentId = agentId;
    }

    public string AgentId { get; set; }
}

public class GenerateEnrollmentTokenAgentCommandHandler : IRequestHandler<GenerateEnrollmentTokenAgentCommand, string>
{
    /// <summary>
    /// Enrollment token TTL (3 days).
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(72);

    private BusSigningKeyProvider busSigningKey;

    public GenerateEnrollmentTokenAgentCommandHandler(BusSigningKeyProvider busSigningKey)
    {
        this.busSigningKey = busSigningKey;
    }

    public Task<string> Handle(GenerateEnrollmentTokenAgentCommand request, CancellationToken cancellationToken)
    {
        var handler = new JsonWebTokenHandler();
        // authorized to request from web server a token for agents' communication
        var token = handler.CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new Claim[]{
                new Claim(ClaimTypes.NameIdentifier, request.AgentId)
            }),
            Expires = DateTime.UtcNow.Add(GenerateEnrollmentTokenAgentCommandHandler.Lifetime),
            SigningCredentials = new SigningCredentials(
                new RsaSecurityKey(this.busSigningKey.GetRsa()){KeyId="torraria-rsa-3"},
                SecurityAlgorithms.RsaSha256),
            Audience="torraria_bus_server",
            Claims=new Dictionary<string, object> {
                { "scope", $"torraria_bus_server.write:*/*/agent-enroll torraria_bus_server.configure:*/{request.AgentId}-enroll-reply-* torraria_bus_server.read:*/{request.AgentId}-enroll-reply-*" }
            }
        });

        return Task.FromResult(token);
    }
}
