/*
 * Builds the list of VMs to reset for a gaming PC entering maintenance and sends it to the PC's
 * agent. Each rig that has a VM name gets a new random VM password stored on the rig. It also gets
 * a CreateVMInputDto carrying the configured template password and the rig's memory, cores and GPU
 * details; rigs without a VM name are skipped. The list goes out as one
 * ExecuteMaintenanceAgentCommand addressed by the PC id.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Service.Generators;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using MediatR;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dto = JalnoNia._Common.Dto;

namespace JalnoNia.Web.Service.Commands
{
    public class InitialMaintenanceGamingPCCommand(GamingPC gamingPC, List<GamingRig> gamingRigs) : IRequest
    {
        public GamingPC GamingPC { get; } = gamingPC;
        public List<GamingRig> GamingRigs { get; } = gamingRigs;
    }

    public class InitialMaintenanceGamingPCCommandHandler : IRequestHandler<InitialMaintenanceGamingPCCommand>
    {
        #region Member Variables
        private IMediator mediator;
        private readonly TemplateOptions templateOptions;
        #endregion

        public InitialMaintenanceGamingPCCommandHandler(IOptions<TemplateOptions> options, IMediator mediator)
        {
            this.mediator = mediator;
            this.templateOptions = options.Value;
        }

        public async Task Handle(InitialMaintenanceGamingPCCommand request, CancellationToken cancellationToken)
        {
            try
            {
                // If no rig has a VM name, the list stays empty and the agent still receives a
                // maintenance command with no VMs.
                List<Dto.CreateVMInputDto> vmsForResetting = new();

                foreach (GamingRig rig in request.GamingRigs)
                {
                    if (rig.VmName == null)
                    {
                        // The VM for the gaming rig will not be recreated.
                        continue;
                    }

                    // The password is written onto the rig object passed in, so a caller that
                    // saves these rigs afterwards also persists the new password.
                    rig.VmPassword = GamingRigPasswordGenerator.GenerateRandomPassword();

                    vmsForResetting.Add(new Dto.CreateVMInputDto
                    {
                        VMName = rig.VmName,
                        TemplatePassword = templateOptions.TemplatePassword,
                        NewPassword = rig.VmPassword,
                        RamSizeGB = rig.MemoryGB,
                        CPUCores = rig.CpuCores,
                        GPUInstanceId = rig.GpuInstanceId,
                        GPULocationPath = rig.GpuLocationPath
                    });
                }

                // Send request to the agent.
                await mediator.Send(new ExecuteMaintenanceAgentCommand(request.GamingPC.Id!, new Dto.ExecuteMaintenanceInputDto()
                {
                    VMsToReset = vmsForResetting.ToArray()
                }), cancellationToken);
            }
            catch
            {
                // Every exception, including cancellation and failures from the dispatch, is
                // replaced by ServiceUnavailableException, and the original exception is not
                // attached.
                throw new ServiceUnavailableException();
            }
        }
    }
}
