/*
 * Maps SmartPlugReset: each reset belongs to a GamingPC and may point to a GamingSession. Indexes
 * cover pending resets per PC, pending resets by next attempt time, and history by creation time.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class SmartPlugResetConfiguration : IEntityTypeConfiguration<SmartPlugReset>
{
	public void Configure(EntityTypeBuilder<SmartPlugReset> builder)
	{
		builder.ToTable(t =>
		{
			t.HasTrigger("on_smart_plug_reset_insert");
			t.HasTrigger("on_smart_plug_reset_state_change");
		});

		builder.HasOne(r => r.GamingPC)
			.WithMany()
			.HasForeignKey(r => r.GamingPCId)
			.OnDelete(DeleteBehavior.Cascade);

		// SetNull: deleting the session keeps the reset and clears its GamingSessionId.
		builder.HasOne(r => r.GamingSession)
			.WithMany()
			.HasForeignKey(r => r.GamingSessionId)
			.OnDelete(DeleteBehavior.SetNull);

		builder.Property(r => r.RequestedBy).HasMaxLength(200);
		builder.Property(r => r.Error).HasMaxLength(1000);

		// At most one pending reset per gaming PC.
		builder.HasIndex(r => r.GamingPCId)
			.IsUnique()
			.HasFilter("state = 'PENDING'")
			.HasDatabaseName("ix_smart_plug_resets_pending_gaming_pc_id");

		builder.HasIndex(r => new { r.GamingPCId, r.Created });

		// This index is filtered like the unique index above, so only rows in state PENDING are
		// indexed by NextAttemptAt.
		builder.HasIndex(r => r.NextAttemptAt)
			.HasFilter("state = 'PENDING'")
			.HasDatabaseName("ix_smart_plug_resets_pending_next_attempt_at");

		builder.HasIndex(r => r.Created);
	}
}
