/*
 * Registers a typed HTTP client for NetBirdClient whose primary handler opens its own TCP
 * connections. When ConnectAddress is set, the socket connects to that address instead of the
 * request's host, while the request URL and port stay unchanged. NetBirdOptions is read once, when
 * the handler is built, and the connect callback keeps that value.
 */
using System.Net;
using System.Net.Sockets;
using JalnoNia._Common.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Clients.NetBird;

public static class NetBirdClientServiceCollectionExtensions
{
    public static IHttpClientBuilder AddNetBirdClient(this IServiceCollection services)
    {
        return services.AddHttpClient<NetBirdClient>()
            .ConfigurePrimaryHttpMessageHandler(provider =>
            {
                // Resolved inside the handler factory, so each built handler keeps the options
                // value it read here.
                var options = provider.GetRequiredService<IOptions<NetBirdOptions>>().Value;
                return new SocketsHttpHandler
                {
                    ConnectTimeout = TimeSpan.FromSeconds(5),
                    ConnectCallback = async (context, cancellationToken) =>
                    {
                        // A blank or whitespace ConnectAddress falls back to the request host.
                        // Only the socket target changes, and the port still comes from the
                        // request.
                        var host = string.IsNullOrWhiteSpace(options.ConnectAddress)
                            ? context.DnsEndPoint.Host
                            : options.ConnectAddress;
                        // An IP literal skips DNS. Host names are resolved to IPv4 addresses only.
                        var addresses = IPAddress.TryParse(host, out var literal)
                            ? new[] { literal }
                            : await Dns.GetHostAddressesAsync(
                                host, AddressFamily.InterNetwork, cancellationToken);
                        if (addresses.Length == 0)
                        {
                            throw new SocketException((int)SocketError.HostNotFound);
                        }

                        // The socket's address family comes from the first address, and
                        // ConnectAsync then tries the addresses in order.
                        var socket = new Socket(
                            addresses[0].AddressFamily,
                            SocketType.Stream,
                            ProtocolType.Tcp)
                        {
                            NoDelay = true
                        };
                        try
                        {
                            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken);
                            // With ownsSocket set to true, disposing the stream closes the socket,
                            // so the catch below disposes it only on failure.
                            return new NetworkStream(socket, ownsSocket: true);
                        }
                        catch
                        {
                            socket.Dispose();
                            throw;
                        }
                    }
                };
            });
    }
}
