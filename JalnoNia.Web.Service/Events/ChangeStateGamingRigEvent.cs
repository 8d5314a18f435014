/*
 * An immutable MediatR notification that a gaming rig changed state. It carries the rig id, its
 * gaming PC id and a free-text description.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class ChangeStateGamingRigEvent: INotification
    {
        public ChangeStateGamingRigEvent(string gamingRigId, string gamingPCId, string description)
        {
            this.GamingRigId = gamingRigId;
            this.GamingPCId = gamingPCId;
            this.Description = description;
        }

        public string GamingRigId { get; }
        public string GamingPCId { get; }
        public string Description { get; }
    }
}
