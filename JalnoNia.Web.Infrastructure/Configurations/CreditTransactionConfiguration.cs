/*
 * Gives PaymentUniqueId a unique index, so recording the same payment id twice fails at the
 * database.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class CreditTransactionConfiguration : IEntityTypeConfiguration<CreditTransaction>
{
	public void Configure(EntityTypeBuilder<CreditTransaction> builder)
	{
		builder.HasIndex(i => i.PaymentUniqueId)
			.IsUnique();
	}
}
