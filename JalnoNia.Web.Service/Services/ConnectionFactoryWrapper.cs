/*
 * Builds a RabbitMQ ConnectionFactory once from a URI string and opens a fresh connection on every
 * CreateConnection call, behind an interface the bus services depend on.
 */
using System;
using RabbitMQ.Client;

namespace JalnoNia.Web.Service.Services
{
    public interface IConnectionFactoryWrapper
    {
        IConnection CreateConnection();
    }

    public class ConnectionFactoryWrapper: IConnectionFactoryWrapper
    {
        private readonly ConnectionFactory factory;

        public ConnectionFactoryWrapper(string uri)
        {
            factory = new ConnectionFactory
            {
                Uri = new Uri(uri)
            };
        }

        public IConnection CreateConnection()
        {
            return factory.CreateConnection();
        }
    }
}
