/*
 * A MediatR notification carrying the id of a newly created gaming PC.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class CreateGamingPCEvent : INotification
    {
        public CreateGamingPCEvent(string gamingPCId)
        {
            GamingPCId = gamingPCId;
        }

        public string GamingPCId { get; }
    }
}
