/*
 * Requests maintenance for every gaming PC that the repository returns as due, passing the same
 * urgency flag to each one. The handler sends one MaintenanceRequestCommand per PC in sequence and
 * awaits each before starting the next.
 */
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using System;
using Domain = JalnoNia.Web.Domain;

using System.Threading;
using System.Threading.Tasks;

namespace JalnoNia.Web.Service.Commands.Maintenance
{
    public class ExecuteMaintenanceOnAllGamingPCsBusinessCommand : IRequest
    {
        public ExecuteMaintenanceOnAllGamingPCsBusinessCommand(bool urgent)
        {
            Urgent = urgent;
        }

        /// <summary>
        /// If true, the maintenance is urgent.
        /// </summary>
        public bool Urgent { get; set; }
    }

    public class ExecuteMaintenanceOnAllGamingPCsBusinessCommandHandler : IRequestHandler<ExecuteMaintenanceOnAllGamingPCsBusinessCommand>
    {
        private IUnitOfWork unitOfWork;
        private IMediator mediator;
        
        public ExecuteMaintenanceOnAllGamingPCsBusinessCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
        {
            this.unitOfWork = unitOfWork;
            this.mediator = mediator;
        }

        private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();

        public async Task Handle(ExecuteMaintenanceOnAllGamingPCsBusinessCommand command, CancellationToken cancellationToken)
        {
            // No cancellation token is passed to this query, so cancellation only takes effect
            // once the sends begin.
            var gamingPcs = await gamingPcRepository.GetAllForMaintenance();

            foreach (var gamingPc in gamingPcs)
            {
                // An exception from one PC's request ends the loop, so PCs later in the list get
                // no request in that run.
                await mediator.Send(new MaintenanceRequestCommand(gamingPc.Id, command.Urgent), cancellationToken);
            }
        }
    }
}
