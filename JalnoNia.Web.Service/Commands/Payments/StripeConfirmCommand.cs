/*
 * Carries a raw request body stream and the caller's IP address as a MediatR request with no
 * result, with the stream marked [Required].
 */
using MediatR;
using System.ComponentModel.DataAnnotations;
using System.Net;

namespace JalnoNia.Web.Service.Commands.Payments;

public class StripeConfirmCommand : IRequest {
    public StripeConfirmCommand(Stream stream, IPAddress remoteIpAddress) {
        Stream          = stream;
        RemoteIpAddress = remoteIpAddress;
    }

    [Required]
    public Stream    Stream          { get; }
    public IPAddress RemoteIpAddress { get; }
}
