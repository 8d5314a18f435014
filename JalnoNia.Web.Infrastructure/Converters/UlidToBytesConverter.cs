using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace JalnoNia.Web.Infrastructure.Converters;

/// <summary>
/// EF ValueConverter that maps <see cref="Ulid"/> to its native 16-byte machine representation.
/// </summary>
public partial class UlidToBytesConverter : ValueConverter<Ulid, byte[]>
{
	/// <summary>
	/// Size 16 lets the provider map a fixed 16-byte column.
	/// </summary>
	private static readonly ConverterMappingHints defaultHints = new(size: 16);

	/// <summary>
	/// Caller hints are combined with the 16-byte size hint; the two lambdas are inverses.
	/// </summary>
	public UlidToBytesConverter(ConverterMappingHints? mappingHints)
	: base(
		ulid => ulid.ToByteArray(),
		bytes => new Ulid(bytes),
		defaultHints.With(mappingHints)
	)
	{ }

	/// <summary>
	/// Used when no extra mapping hints are needed.
	/// </summary>
	public UlidToBytesConverter() : this(null) { }
}
