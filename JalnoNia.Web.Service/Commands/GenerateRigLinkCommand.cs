/*
 * Builds a signed and encrypted link, valid for one minute, that opens a VNC management session to
 * a gaming rig through the configured VNC base URL. The handler loads the rig read-only and picks
 * the VNC password by rig state. It then fills a GuacamolePayload and serializes it to camel-case
 * JSON. It prefixes an HMAC-SHA256 of that JSON, AES-CBC encrypts the result with the same
 * configured key, and appends it base64- and URL-encoded as the data query parameter.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// This is the shape of the JSON carried in the link; with the camel-case policy the properties are
/// written as username, expires and connections.
/// </summary>
public class GuacamolePayload
{
    public required string Username { get; set; }
    public long Expires { get; set; }
    public required Dictionary<string, GuacamoleConnection> Connections { get; set; }
}

public class GuacamoleConnection
{
    public required string Protocol { get; set; }
    public required Dictionary<string, string> Parameters { get; set; }
}

public class GenerateRigLinkCommand : IRequest<string>
{
    public GenerateRigLinkCommand(string id)
    {
        GamingRigId = id;
    }
    public string GamingRigId { get; }
}

public class GenerateRigLinkCommandHandler
    : IRequestHandler<GenerateRigLinkCommand, string>
{
    CurrentUser _user;
    IUnitOfWork _unitOfWork;

    /// <summary>
    /// This hex string is decoded to the key for both the HMAC and the AES step. Its decoded length
    /// must be a valid AES key size (16, 24 or 32 bytes), or setting aes.Key throws.
    /// </summary>
    private readonly string hexKey;
    private readonly string baseUrl;

    public GenerateRigLinkCommandHandler(
        CurrentUser user,
        IUnitOfWork unitOfWork,
        IOptions<VncSettingsOptions> options)
    {
        _user = user;
        _unitOfWork = unitOfWork;
        hexKey = options.Value.SecretKey;
        baseUrl = options.Value.VncBaseUrl;
    }

    public async Task<string> Handle(GenerateRigLinkCommand request, CancellationToken cancellationToken)
    {

        var gamingRig = await _unitOfWork.GetRepository<Infrastructure.Repositories.GamingRigRepository>()
            .FindAsync(request.GamingRigId, asNoTracking: true, token: cancellationToken)
             ?? throw new GamingRigNotFoundException();

        if(gamingRig.NetBirdIp == null)
        {
            throw new GamingRigNotReadyException();   
        }

        // While the rig is in a gaming session or waiting for maintenance to start, the PC's
        // default VNC password is used. In every other state the rig's own password is used, and a
        // null result stops the link with GamingRigNotReadyException.
        var password = gamingRig.State == Domain.Enums.GamingRigState.GAMING_SESSION || gamingRig.State == Domain.Enums.GamingRigState.WAITING_FOR_MAINTENANCE_START
            ? gamingRig.GamingPC.DefaultVncPassword
            : gamingRig.VncPassword;

        if(password == null)
        {
            throw new GamingRigNotReadyException();
        }

        // The username embeds the email and the current millisecond timestamp, so two links for
        // the same user differ. Expires is an absolute Unix time in milliseconds, now plus 60000
        // ms.
        var payload = new GuacamolePayload
        {
            Username = $"user-{_user.Email}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            Expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000,
            Connections = new Dictionary<string, GuacamoleConnection>
            {
                { $"DO NOT PLAY HERE - Management Session - {gamingRig.Id}", new GuacamoleConnection
                    {
                        Protocol = "vnc",
                        Parameters = new Dictionary<string, string>
                        {
                            { "hostname", gamingRig.NetBirdIp },
                            { "port", $"{gamingRig.VncPort}" },
                            { "password", password },
                            { "read-only", "false"},
                            { "ignore-cert", "true" }
                        }
                    }
                }
            }
        };

        // The camel-case policy renames only properties; dictionary keys such as the connection
        // name and the VNC parameter names are written exactly as given.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        var key = Convert.FromHexString(hexKey);

        var hash = HMACSHA256.HashData(key, json);
        // Before encryption the layout is the 32-byte HMAC followed by the JSON. For example, 200
        // bytes of JSON give 232 bytes, which PKCS7 pads to 240 bytes of ciphertext and 320 base64
        // characters.
        var combined = new byte[hash.Length + json.Length];
        hash.CopyTo(combined, 0);
        json.CopyTo(combined, hash.Length);

        using var aes = Aes.Create();
        aes.Key = key;
        var iv = new byte[16];
        var encrypted = aes.EncryptCbc(combined, iv, PaddingMode.PKCS7);
        var base64 = Convert.ToBase64String(encrypted);

        var url = $"{baseUrl}?data={Uri.EscapeDataString(base64)}";
        return url;
    }
}
