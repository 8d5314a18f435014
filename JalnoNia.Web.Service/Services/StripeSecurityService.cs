using System.Net;
using Microsoft.Extensions.Configuration;

namespace JalnoNia.Web.Service.Services
{
    public interface IStripeSecurityService
    {
        /// <summary>Whether a webhook request from this address may come from Stripe.</summary>
        bool IsAllowed(IPAddress remoteIpAddress);
    }

    /// <summary>Stripe's webhook addresses (https://docs.stripe.com/ips), read from the setting Stripe:WebhookIps.</summary>
    public class StripeSecurityService(IConfiguration configuration) : IStripeSecurityService
    {
        /// <summary>
        /// Parsed once at construction. A malformed entry throws there, and a missing setting
        /// leaves the list empty, so every address is refused.
        /// </summary>
        private readonly IPAddress[] allowed = (configuration.GetSection("Stripe:WebhookIps").Get<string[]>() ?? [])
            .Select(IPAddress.Parse).ToArray();

        public bool IsAllowed(IPAddress remoteIpAddress)
        {
            // An IPv4 address mapped into IPv6 is converted so it matches the IPv4 entries.
            var address = remoteIpAddress.IsIPv4MappedToIPv6 ? remoteIpAddress.MapToIPv4() : remoteIpAddress;
            return allowed.Contains(address);
        }
    }
}
