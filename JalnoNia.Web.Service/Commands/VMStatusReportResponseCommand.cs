/*
 * Wraps an agent's status report for all VMs as a MediatR request with no response value, exposed
 * as Status.
 */
using JalnoNia._Common.CommandResults;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class VMStatusReportResponseCommand : IRequest
    {
        public VMStatusReportResponseCommand(GetStatusOfAllVMsAgentCommandResult status)
        {
            Status = status;
        }

        public GetStatusOfAllVMsAgentCommandResult Status { get; }
    }
}
