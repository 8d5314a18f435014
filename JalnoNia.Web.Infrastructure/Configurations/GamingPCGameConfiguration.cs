/*
 * Maps GamingPCGame to the gaming_pc_games table, with an explicitly named index on GamingPCId,
 * the column that links each row to its PC.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class GamingPCGameConfiguration : IEntityTypeConfiguration<GamingPCGame>
{
	public void Configure(EntityTypeBuilder<GamingPCGame> builder)
	{
		builder.ToTable("gaming_pc_games");
		builder.HasIndex(i => i.GamingPCId).HasDatabaseName("ix_gaming_pc_games_gaming_pc_id");
	}
}
