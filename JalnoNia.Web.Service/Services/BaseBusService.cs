/*
 * Holds one RabbitMQ connection and one channel opened on it at construction, shared with
 * subclasses through protected fields; disposing releases the channel before closing its
 * connection.
 */
using System;
using RabbitMQ.Client;

namespace JalnoNia.Web.Service.Services
{
    public abstract class BaseBusService: IDisposable
    {
        private bool disposed;
        protected readonly IConnection connection;
        protected readonly IModel channel;

        public BaseBusService(IConnectionFactoryWrapper factoryWrapper)
        {
            connection = factoryWrapper.CreateConnection();
            channel = connection.CreateModel();
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here, so the channel and connection are released only
            // once.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                channel.Dispose();
                connection.Close();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
