/*
 * A MediatR notification that a gaming rig was deleted, carrying its id and the id of its gaming
 * PC.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class DeleteGamingRigEvent : INotification
    {
        public DeleteGamingRigEvent(string gamingRigId, string gamingPcId)
        {
            GamingRigId = gamingRigId;
            GamingPcId = gamingPcId;
        }

        public string GamingRigId { get; }
        public string GamingPcId { get; }
    }
}
