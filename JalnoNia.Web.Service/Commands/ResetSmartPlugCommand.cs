/*
 * Carries the id of the gaming rig whose smart plug should be reset, plus the ResetSmartPlugType
 * that picks reasons, log texts and penalty rules.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class ResetSmartPlugCommand : IRequest
    {
        public ResetSmartPlugCommand(string id, ResetSmartPlugType type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; }

        public ResetSmartPlugType Type { get; }
    }
}
