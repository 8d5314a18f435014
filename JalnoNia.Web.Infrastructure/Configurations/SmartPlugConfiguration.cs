/*
 * Maps SmartPlug as a one-to-one child of GamingPC whose key is the PC id, with two declared
 * triggers and length caps on its text fields.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class SmartPlugConfiguration : IEntityTypeConfiguration<SmartPlug>
{
	public void Configure(EntityTypeBuilder<SmartPlug> builder)
	{
		builder.ToTable(t =>
		{
			t.HasTrigger("on_smart_plug_state_change");
			t.HasTrigger("on_smart_plug_hoster_change");
		});
		builder.HasKey(p => p.GamingPCId);

		builder.HasOne(p => p.GamingPC)
			.WithOne(pc => pc.SmartPlug)
			.HasForeignKey<SmartPlug>(p => p.GamingPCId)
			.OnDelete(DeleteBehavior.Cascade);

		builder.Property(p => p.MqttPassword).HasMaxLength(100);
		builder.Property(p => p.DeviceId).HasMaxLength(100);
		builder.Property(p => p.Model).HasMaxLength(100);
		builder.Property(p => p.Firmware).HasMaxLength(100);
		builder.Property(p => p.LegacyCloudId).HasMaxLength(100);
		// The database default is an empty PostgreSQL text array, so rows inserted without a value
		// get an empty array rather than NULL.
		builder.Property(p => p.ConfigIssues)
			.HasDefaultValueSql("'{}'::text[]");
	}
}
