using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Infrastructure.Repositories;

public class CreditTransactionRepository(TorrariaWebDbContext context) : BaseRepository<CreditTransaction>(context);
