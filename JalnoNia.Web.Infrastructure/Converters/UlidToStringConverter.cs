/*
 * Stores a Ulid as its 26-character text form and parses it back; any mapping hints the caller
 * passes override the default size. Parse throws when a stored value isn't valid ULID text.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace JalnoNia.Web.Infrastructure.Converters;

public class UlidToStringConverter : ValueConverter<Ulid, string>
{
	private static readonly ConverterMappingHints defaultHints = new(size: 26);

	public UlidToStringConverter(ConverterMappingHints? mappingHints = null)
	: base(
		ulid => ulid.ToString(),
		value => Ulid.Parse(value),
		defaultHints.With(mappingHints)
	)
	{ }

	public UlidToStringConverter() : this(null) { }
}
