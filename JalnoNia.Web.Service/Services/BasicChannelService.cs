/*
 * Exposes the inherited RabbitMQ channel through a public virtual property so callers can use it
 * directly.
 */
using RabbitMQ.Client;

namespace JalnoNia.Web.Service.Services;

public class BasicChannelService : BaseBusService
{
    public BasicChannelService(IConnectionFactoryWrapper factoryWrapper) : base(factoryWrapper)
    {
    }

    public virtual IModel Channel => this.channel;

}
