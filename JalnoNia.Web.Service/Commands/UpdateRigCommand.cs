/*
 * Updates the name, hourly price and optionally the installed games of a PC that has already been
 * priced. The handler checks that the PC exists, is not deleted, has a price, and that the new
 * price is within 2 to 400. It then saves inside a transaction and publishes UpdateRigEvent, whose
 * handler records the change in the event log.
 */
using System.ComponentModel.DataAnnotations;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia.Web.Service.Events;
using JalnoNia._Common.Exceptions;

namespace JalnoNia.Web.Service.Commands;

public class UpdateRigCommand : IRequest<GamingPC>
{
    public string? Id { get; private set; }
    
    [Required]
    public string? InternalName { get; set; }
    
    /// <summary>
    /// Inclusive bounds: 2 and 400 pass, while 1 or 401 fail. The handler repeats the same check.
    /// </summary>
    [Required]
    [Range(2, 400)]
    public int CreditPricePerHour { get; set; }
    
    public string[]? InstalledGames { get; set; }

    public void SetGamingPCId(string gamingPCId)
    {
        Id = gamingPCId;
    }
    
}

public class UpdateRigCommandHandler(IUnitOfWork unitOfWork, IMediator mediator) 
    : IRequestHandler<UpdateRigCommand, GamingPC>
{
    
    private GamingPCRepository gamingPCRepository => unitOfWork.GetRepository<GamingPCRepository>();
    
    public async Task<GamingPC> Handle(UpdateRigCommand request, CancellationToken cancellationToken)
    {
        var gamingPC = await gamingPCRepository.GetForUpdateAsync(request.Id!, cancellationToken) ?? throw new RigNotFoundException();

        if (gamingPC.IsDeleted) throw new RigIsDeletedException();
        
        // A PC with no price yet, for example one never enabled, throws ActivateRigFirstException.
        if (!gamingPC.CreditPricePerHour.HasValue) throw new ActivateRigFirstException();
        
        if (request.CreditPricePerHour < 2 || request.CreditPricePerHour > 400) throw new InvalidCreditPriceException();

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPC.InternalName = request.InternalName;
            gamingPC.CreditPricePerHour = request.CreditPricePerHour;
            gamingPC.LastUpdate = DateTime.UtcNow;

            // Null leaves the installed games unchanged, while an empty array is still passed to
            // SetInstalledGames.
            if (request.InstalledGames != null) gamingPC.SetInstalledGames(request.InstalledGames);

            await unitOfWork.SaveChangesAsync(cancellationToken);

            // Published after the save, still inside the transaction callback; the notification
            // handler adds its own log entry and saves again.
            await mediator.Publish(new UpdateRigEvent(gamingPC.Id), cancellationToken);
            
            return gamingPC;
        }, cancellationToken);
    }
}
