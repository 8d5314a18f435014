/*
 * Maps EventLog with an index on its creation time and stores the Metadata list as one JSON text
 * column. A null column reads back as an empty list. Change tracking treats two lists as equal
 * when their JSON texts match and keeps a copied list as the snapshot.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Infrastructure.Configurations;

public partial class EventLogConfiguration : IEntityTypeConfiguration<EventLog>
{
	public void Configure(EntityTypeBuilder<EventLog> builder)
	{
		builder.HasIndex(i => i.Created);

		// Persist as JSON text.
		builder.Property(i => i.Metadata)
			.HasConversion(
				v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
				v => JsonSerializer.Deserialize<List<Metadata>>(v, (JsonSerializerOptions?)null) ?? new())
			.Metadata.SetValueComparer(new ValueComparer<List<Metadata>>(
				(a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null),
				v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
				v => v.ToList()));
	}
}
