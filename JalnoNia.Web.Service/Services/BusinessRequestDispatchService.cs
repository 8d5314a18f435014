/*
 * Publishes business requests to the RabbitMQ queue named in options. SendRequestAsync gives each
 * message a new correlation id and a 24-hour expiration, serializes the request as UTF-8 JSON,
 * publishes it through the default exchange, and returns that correlation id to the caller.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common.BusinessRequests;
using Microsoft.Extensions.Options;
using JalnoNia._Common.Options;
using RabbitMQ.Client;

namespace JalnoNia.Web.Service.Services
{
    public class BusinessRequestDispatchService : BaseBusService
    {
        private IOptions<RabbitMQConnectionOptions> optionsAccessor;

        public BusinessRequestDispatchService(IConnectionFactoryWrapper factoryWrapper,
            IOptions<RabbitMQConnectionOptions> optionsConfig) : base(factoryWrapper)
        {
            optionsAccessor = optionsConfig;
        }

        private RabbitMQConnectionOptions options => optionsAccessor.Value;


        public async Task<string> SendRequestAsync(IBusinessRequest request, CancellationToken cancellationToken = default)
        {
            // The method does no asynchronous work; this await only gives the async body something
            // to await.
            await Task.CompletedTask;

            var props = CreateMessageProperties();
            var messageBytes = SerializeMessage(request);
            PublishMessage(props, messageBytes);

            return props.CorrelationId;
        }

        private void PublishMessage(IBasicProperties props, byte[] messageBytes)
        {
            // An empty exchange name selects the default exchange, which routes the message to the
            // queue whose name is the routing key.
            channel.BasicPublish(
                "",
                options.BusinessQueue,
                props,
                messageBytes
            );
        }

        private static byte[] SerializeMessage(IBusinessRequest request)
        {
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, typeof(ABusinessRequest)));
        }

        private IBasicProperties CreateMessageProperties()
        {
            var props = this.channel.CreateBasicProperties();
            props.CorrelationId = Guid.NewGuid().ToString();
            // RabbitMQ takes per-message expiration as a string of milliseconds, so 24 hours
            // becomes "86400000".
            props.Expiration = TimeSpan.FromHours(24).TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
            return props;
        }
    }
}
