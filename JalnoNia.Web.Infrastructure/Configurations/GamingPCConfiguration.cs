/*
 * Maps GamingPC with column limits, declared triggers, a page-file size check, and its hoster,
 * game and owned Agent relations.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class GamingPCConfiguration : IEntityTypeConfiguration<GamingPC>
{
	public void Configure(EntityTypeBuilder<GamingPC> builder)
	{
		builder.Property(i => i.InternalNote).HasMaxLength(30);

		builder.Property(i => i.CountryCode).HasMaxLength(2);

		builder.ToTable(t =>
		{
			t.HasTrigger("on_pc_data_change");
			// The check admits NULL, 0, or a value from 1024 to 131072 inclusive; for example, 512
			// is rejected and 2048 is accepted.
			t.HasCheckConstraint(
				"ck_gaming_p_cs_page_file_size_mb",
				"page_file_size_mb IS NULL OR page_file_size_mb = 0 OR page_file_size_mb BETWEEN 1024 AND 131072");
		});

		// Persist as JSONB.
		builder.Property(i => i.HardwareReport)
			.HasColumnType("jsonb");

		// Restrict: a hoster that still has PCs can't be deleted.
		builder.HasOne(i => i.Hoster)
			.WithMany()
			.HasForeignKey(i => i.HosterId)
			.OnDelete(DeleteBehavior.Restrict);

		builder.HasIndex(i => i.HosterId);

		// Required, 1:1: Agent always exists once the PC exists.
		builder.OwnsOne(i => i.Agent, agent =>
		{
			agent.ToTable("agents", t => t.HasTrigger("on_agent_data_change"));
			// The shadow string Id is both the agents table's primary key and its foreign key to
			// the PC, so each PC has at most one agent row.
			agent.WithOwner().HasForeignKey("Id");
			agent.Property<string>("Id").HasColumnName("id");
			agent.HasKey("Id");

			// Persist as JSONB.
			agent.Property(a => a.Status).HasColumnType("jsonb");
			agent.Property(a => a.WindowsLicense).HasColumnType("jsonb");
		});

		builder.Navigation(i => i.Agent).IsRequired();

		builder.HasMany(i => i.GamingPCGames)
			.WithOne(g => g.GamingPC)
			.HasForeignKey(g => g.GamingPCId)
			.OnDelete(DeleteBehavior.Cascade)
			.HasConstraintName("fk_gaming_pc_games_gaming_p_cs_gaming_pc_id");
	}
}
