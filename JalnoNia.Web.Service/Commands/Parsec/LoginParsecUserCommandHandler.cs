/*
 * Logs a Parsec user in on an agent. One LoginParsecUser message goes through the RPC service, and
 * the returned result array is passed back as is.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class LoginParsecUserAgentCommandHandler : IRequestHandler<LoginParsecUserAgentCommand, AgentCommandResult[]>
    {
        private readonly RpcService rpcService;

        public LoginParsecUserAgentCommandHandler(RpcService rpcService)
        {
            this.rpcService = rpcService;
        }
        public async Task<AgentCommandResult[]> Handle(LoginParsecUserAgentCommand request, CancellationToken cancellationToken)
        {
            var response = await rpcService.CallAsync(
                    request.AgentId,
                    new[]
                    {
                        new AgentMessage
                        {
                            // The message type is the enum member's name as text, and the
                            // parameters are built from the input DTO, with ! asserting the result
                            // is non-null. Only one message is sent per call.
                            Type = AgentCommandType.LoginParsecUser.ToString(),
                            Params = InputDtoConverter.CreateDictFromObjProperties(request.Params)!
                        }
                    }
                , cancellationToken);


            return response;

        }
    }
}
