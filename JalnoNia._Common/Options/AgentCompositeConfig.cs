/*
 * Groups agent settings into one object with RabbitMQ, VM and update sections; only the RabbitMQ
 * section carries a value.
 */
namespace JalnoNia._Common.Options;

public class AgentCompositeConfig
{
    /// <summary>
    /// These section properties have no initializers, so each is null until it is set.
    /// </summary>
    public RabbitMQConnectionOptions RabbitMQConnectionOptions { get; set; }
    public VMSettings VMSettings { get; set; }
    public AgentUpdateOptions AgentUpdateOptions { get; set; }
}

public class RabbitMQConnectionOptions
{
    public string BusinessQueue { get; set; } = "business-requests";
}

public class VMSettings
{
}

public class AgentUpdateOptions
{
}
