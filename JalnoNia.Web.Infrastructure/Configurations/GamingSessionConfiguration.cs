/*
 * Maps GamingSession: it declares the trigger, caps RatingDescription at the shared free-text
 * length, and links each session to a GamingPC through gaming_pc_id with explicit constraint and
 * index names.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class GamingSessionConfiguration : IEntityTypeConfiguration<GamingSession>
{
	public void Configure(EntityTypeBuilder<GamingSession> builder)
	{
		builder.ToTable(t => t.HasTrigger("on_sessions_data_change"));

		builder.Property(s => s.RatingDescription).HasMaxLength(Constants.MaxFreeTextLength);

		builder.Property<string>(s => s.GamingPCId)
			.HasColumnName("gaming_pc_id");

		// Restrict: a PC that still has sessions can't be deleted; WithMany() leaves GamingPC
		// without a back-collection.
		builder.HasOne<GamingPC>(s => s.GamingPC)
			.WithMany()
			.HasForeignKey(s => s.GamingPCId)
			.OnDelete(DeleteBehavior.Restrict)
			.HasConstraintName("fk_gaming_sessions_gaming_p_cs_gaming_pc_id");

		builder.HasIndex(s => s.GamingPCId).HasDatabaseName("ix_gaming_sessions_gaming_pc_id");
	}
}
