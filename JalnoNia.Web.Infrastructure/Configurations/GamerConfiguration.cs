/*
 * Maps Gamer with unique email and FirebaseId indexes, a LastUpdate index and a length cap on
 * BanReason.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Infrastructure.Configurations;

class GamerConfiguration : IEntityTypeConfiguration<Gamer>
{
	public void Configure(EntityTypeBuilder<Gamer> builder)
	{
		builder.HasIndex(x => x.Email).IsUnique();
		builder.HasIndex(x => x.FirebaseId).IsUnique();
		builder.HasIndex(x => x.LastUpdate);
		// Restrict: deleting a gamer who still has credit transactions fails instead of removing
		// them.
		builder.HasMany(a => a.CreditTransactions)
			.WithOne(a => a.Gamer)
			.OnDelete(DeleteBehavior.Restrict);
		builder.Property(x => x.BanReason).HasMaxLength(Constants.MaxFreeTextLength);
	}
}
