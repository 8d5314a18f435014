/*
 * Abstract base for business requests, registered for polymorphic JSON so a MaintenanceRequest
 * keeps its type name as the discriminator.
 */
using JalnoNia._Common.Enums;
using System.Text.Json.Serialization;

namespace JalnoNia._Common.BusinessRequests
{
    // RabbitMq
    [JsonDerivedType(typeof(MaintenanceRequest), nameof(MaintenanceRequest))]
    public abstract class ABusinessRequest : IBusinessRequest
    {
        public BusinessRequestVersion Version => BusinessRequestVersion.V1;
        /// <summary>
        /// Each new instance gets a fresh id, and deserialization can overwrite it.
        /// </summary>
        public Guid MessageId { get; set; } = Guid.NewGuid();
        public virtual BusinessRequestType Type { get; } = default!;
    }
}
