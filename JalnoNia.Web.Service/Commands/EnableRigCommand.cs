/*
 * Enables a gaming PC and sets its price and hardware details from one request. The caller fills
 * the hardware fields from input and sets the target id separately through SetGamingPCId. The
 * handler loads the PC for update and throws if it is missing or deleted. Inside one transaction
 * it queues an activation log, overwrites the PC's fields, marks it AVAILABLE and saves.
 */
using System.ComponentModel.DataAnnotations;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;

namespace JalnoNia.Web.Service.Commands;

public class EnableRigCommand : IRequest<GamingPC>
{
    /// <summary>
    /// Has a private setter, so SetGamingPCId must be called before sending; otherwise the handler
    /// looks up a null id.
    /// </summary>
    public string? Id { get; private set; }
    [Required] 
    public string? InternalName { get; set; }
    [Required] 
    public int CreditPricePerHour { get; set; }
    [Required]
    public string? GpuType { get; set; }
    [Required]
    public string? CpuType { get; set; }
    [Required]
    public int MemoryGB { get; set; }
    [Required]
    public int CpuCores { get; set; }

    public void SetGamingPCId(string id)
    {
        Id = id;
    }
}

public class EnableRigCommandHandler(CurrentUser user, IUnitOfWork unitOfWork) : IRequestHandler<EnableRigCommand, GamingPC>
{
    private GamingPCRepository gamingPCRepository => unitOfWork.GetRepository<GamingPCRepository>();
    
    public async Task<GamingPC> Handle(EnableRigCommand request, CancellationToken cancellationToken)
    {
        // A failed lookup or a deleted PC throws before the transaction starts, so neither the log
        // nor the field changes are written.
        var gamingPC = await gamingPCRepository.GetForUpdateAsync(request.Id!, cancellationToken) ?? throw new RigNotFoundException();

        if (gamingPC.IsDeleted) throw new RigIsDeletedException();
        
        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var eventLog = new EventLog()
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The gaming PC was activated.",
                GamingPCId = gamingPC.Id,
                ManagerFullName = user.Name!
            };
            
            await gamingPCRepository.AddEventLogAsync(eventLog, cancellationToken);

            // Every spec field is replaced, not merged. Setting CreditPricePerHour here is what
            // later allows UpdateRigCommand to accept this PC.
            gamingPC.State = GamingPCState.AVAILABLE;
            gamingPC.InternalName = request.InternalName;
            gamingPC.CreditPricePerHour = request.CreditPricePerHour;
            gamingPC.GpuType = request.GpuType;
            gamingPC.CpuType = request.CpuType;
            gamingPC.MemoryGB = request.MemoryGB;
            gamingPC.CpuCores = request.CpuCores;
            // Stamped in UTC, matching the log's Created time.
            gamingPC.LastUpdate = DateTime.UtcNow;
            
            await unitOfWork.SaveChangesAsync(cancellationToken);

            return gamingPC;
        }, cancellationToken);
    }
}
