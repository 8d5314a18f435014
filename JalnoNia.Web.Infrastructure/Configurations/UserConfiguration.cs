/*
 * Registers User with EF but adds nothing, so its mapping comes from conventions alone.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public class UserConfiguration : IEntityTypeConfiguration<User>
{
	public void Configure(EntityTypeBuilder<User> builder)
	{
	}
}
