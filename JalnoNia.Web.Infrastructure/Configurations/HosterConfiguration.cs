/*
 * Maps Hoster as a one-to-one extension of a Gamer, with defaults for rigs and credit and a
 * 40-character nickname.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

class HosterConfiguration : IEntityTypeConfiguration<Hoster>
{
	public void Configure(EntityTypeBuilder<Hoster> builder)
	{
		builder.HasOne(h => h.Gamer)
			.WithOne()
			.HasForeignKey<Hoster>(h => h.GamerId)
			.OnDelete(DeleteBehavior.Restrict);
		// The unique index lets each gamer back at most one hoster.
		builder.HasIndex(h => h.GamerId).IsUnique();

		builder.Property(h => h.MaxRigs).HasDefaultValue(5);
		builder.Property(h => h.Credit).HasDefaultValue(0m);

		builder.Property<string>(h => h.Nickname).HasMaxLength(40);
	}
}
