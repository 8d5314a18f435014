/*
 * A MediatR notification carrying only the id of a newly registered gamer.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class CreateGamerEvent : INotification
    {
        public CreateGamerEvent(string gamerId)
        {
            GamerId = gamerId;
        }

        public string GamerId { get; }
    }
}
