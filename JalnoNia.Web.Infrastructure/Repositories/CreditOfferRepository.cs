using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

public class CreditOfferRepository(TorrariaWebDbContext context) : BaseRepository<CreditOffer>(context)
{
    public Task<CreditOffer?> GetCreditOfferByAmount(int creditAmount, CancellationToken token = default) =>
        Context.CreditOffers.AsNoTracking().FirstOrDefaultAsync(o => o.CreditAmount == creditAmount, token);
}
