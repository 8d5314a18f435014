/*
 * Shows a GUI message on an agent by sending one ShowMessage agent message through the RPC
 * service. It returns whatever result array comes back.
 */
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class ShowGuiMessageAgentCommandHandler : IRequestHandler<ShowGuiMessageAgentCommand, AgentCommandResult[]>
    {
        private readonly RpcService rpcService;

        public ShowGuiMessageAgentCommandHandler(RpcService rpcService)
        {
            this.rpcService = rpcService;
        }
        public async Task<AgentCommandResult[]> Handle(ShowGuiMessageAgentCommand request, CancellationToken cancellationToken)
        {
            var response = await rpcService.CallAsync(
                    request.AgentId,
                    new[]
                    {
                        new AgentMessage
                        {
                            // The command type travels as the enum member's name, and the input
                            // DTO is converted into the parameter dictionary, with ! asserting
                            // that dictionary is non-null.
                            Type = AgentCommandType.ShowMessage.ToString(),
                            Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)!,
                        }
                    }
                , cancellationToken);


            return response;

        }
    }
}
