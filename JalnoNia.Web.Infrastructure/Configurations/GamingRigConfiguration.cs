/*
 * Maps GamingRig for Entity Framework Core, declaring its table trigger, storing HardwareReport as
 * jsonb and limiting each GamingPCId to one live rig.
 */
using System.Text.Json;
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class GamingRigConfiguration : IEntityTypeConfiguration<GamingRig>
{
  public void Configure(EntityTypeBuilder<GamingRig> builder)
  {
    builder.ToTable(t => t.HasTrigger("on_rig_data_change"));

    builder.Property(i => i.HardwareReport).HasColumnType("jsonb");

    // The filter applies uniqueness only to rows whose state is not DELETED, so deleted rigs may
    // share a GamingPCId with a live one.
    builder.HasIndex(i => i.GamingPCId).IsUnique().HasFilter("state <> 'DELETED'");
  }
}
