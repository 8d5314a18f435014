/*
 * A MediatR notification carrying the id of a gaming PC that was deleted.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class DeleteGamingPCEvent : INotification
    {
        public DeleteGamingPCEvent(string gamingPCId)
        {
            GamingPCId = gamingPCId;
        }

        public string GamingPCId { get; }
    }
}
