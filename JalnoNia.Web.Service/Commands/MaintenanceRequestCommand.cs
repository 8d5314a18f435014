/*
 * Creates an id for a maintenance request on a host and forwards the host id, the id and the
 * urgency flag to MaintenanceRequestResponseCommand in the same process. It returns the id once
 * that command has finished.
 */
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;
using Models = JalnoNia._Common.CommandResults;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Command for requesting the maintenance.
    /// </summary>
    public class MaintenanceRequestCommand(string hostId, bool isUrgent) : IRequest<Guid>
    {
        public string HostId { get; } = hostId;
        public bool IsUrgent { get; } = isUrgent;
    }

    /// <summary>
    /// Passes a new maintenance request to the maintenance request response handling.
    /// </summary>
    public class MaintenanceRequestCommandHandler : IRequestHandler<MaintenanceRequestCommand, Guid>
    {
        #region Member Variables
        private readonly IMediator mediator;
        #endregion

        public MaintenanceRequestCommandHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Handles a new maintenance request.
        /// </summary>
        public async Task<Guid> Handle(MaintenanceRequestCommand request, CancellationToken cancellationToken)
        {
            // A fresh Guid is made per call; it travels as a string in MessageId and is returned
            // as a Guid, so the caller can match the two.
            Guid messageId = Guid.NewGuid();

            await mediator.Send(new MaintenanceRequestResponseCommand(new Models.MaintenanceRequestCommandResult()
            {
                HostId = request.HostId,
                MessageId = messageId.ToString(),
                Urgent = request.IsUrgent
            }), cancellationToken);

            // This is reached only after the response command completes, so an exception raised
            // there propagates and no id is returned.
            return messageId;
        }
    }
}
