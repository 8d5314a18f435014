/*
 * Maintenance request for one host, which reports its Type as Maintenance and cannot be created
 * without a HostId.
 */
using JalnoNia._Common.Enums;
using static JalnoNia._Common.Enums.BusinessRequestType;

namespace JalnoNia._Common.BusinessRequests
{
    public class MaintenanceRequest : ABusinessRequest
    {
        public override BusinessRequestType Type => Maintenance;
        public required string HostId { get; set; }
        public bool Urgent { get; set; }
    }
}
