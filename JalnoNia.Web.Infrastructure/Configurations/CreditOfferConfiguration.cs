/*
 * Maps CreditOffer to the database with one offer per credit amount and a database default for the
 * bonus. The per-currency price table is stored as one JSON text column, and change tracking
 * compares it by its serialized form.
 */
using JalnoNia.Web.Domain;
using System.Text.Json;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public partial class CreditOfferConfiguration : IEntityTypeConfiguration<CreditOffer>
{
	public void Configure(EntityTypeBuilder<CreditOffer> builder)
	{
		builder.HasIndex(i => i.CreditAmount).IsUnique();

		// EF leaves this column out of an INSERT while the property holds its CLR default, so the
		// database supplies 10.
		builder.Property(i => i.BonusPercent).HasDefaultValue(10);

		// Persist as JSON text.
		builder.Property(i => i.CurrencyPrice)
			.HasConversion(
				v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
				v => JsonSerializer.Deserialize<Dictionary<Currency, decimal>>(v, (JsonSerializerOptions?)null) ?? new())
			.Metadata.SetValueComparer(new ValueComparer<Dictionary<Currency, decimal>>(
				(a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null),
				v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
				v => new Dictionary<Currency, decimal>(v)));
	}
}
