using System.Text.Json;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Npgsql.NameTranslation;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace JalnoNia.Web.Infrastructure;

/// <summary>
/// The EF Core context over PostgreSQL. Entity mappings come only from the configuration classes
/// found in this assembly.
/// </summary>
public class TorrariaWebDbContext : DbContext
{
	public TorrariaWebDbContext(DbContextOptions<TorrariaWebDbContext> options) : base(options)
	{
	}

	public DbSet<Agent> Agents => Set<Agent>();
	public DbSet<CreditOffer> CreditOffers => Set<CreditOffer>();
	public DbSet<CreditTransaction> CreditTransactions => Set<CreditTransaction>();
	public DbSet<EventLog> EventLogs => Set<EventLog>();
	public DbSet<Gamer> Gamers => Set<Gamer>();
	public DbSet<Game> Games => Set<Game>();
	public DbSet<GamingPC> GamingPCs => Set<GamingPC>();
	public DbSet<GamingRig> GamingRigs => Set<GamingRig>();
	public DbSet<GamingSession> GamingSessions => Set<GamingSession>();
	public DbSet<Hoster> Hosters => Set<Hoster>();
	public DbSet<Request> Requests => Set<Request>();
	public DbSet<SmartPlug> SmartPlugs => Set<SmartPlug>();
	public DbSet<SmartPlugReset> SmartPlugResets => Set<SmartPlugReset>();
	public DbSet<User> Users => Set<User>();

	// One translator for all contexts: a new one per context makes EF build a new internal service provider each time.
	private static readonly NpgsqlNullNameTranslator Labels = new();

	/// <summary>Npgsql options: the PostgreSQL enums of the model, their labels as the CLR names.</summary>
	public static void ConfigureNpgsql(NpgsqlDbContextOptionsBuilder options)
	{
		// Each MapEnum ties a CLR enum to a named PostgreSQL enum type. The null translator keeps
		// every label identical to the C# member name, so renaming a member changes the stored
		// label and needs a matching change in the database type.
		var labels = Labels;
		options.MapEnum<BusAuthMode>("bus_auth_mode", nameTranslator: labels);
		options.MapEnum<CreditTransactionType>("credit_transaction_type", nameTranslator: labels);
		options.MapEnum<Currency>("currency", nameTranslator: labels);
		options.MapEnum<EventLogSeverity>("event_log_severity", nameTranslator: labels);
		options.MapEnum<GamingPCListingState>("gaming_pc_listing_state", nameTranslator: labels);
		options.MapEnum<GamingPCState>("gaming_pc_state", nameTranslator: labels);
		options.MapEnum<GamingRigState>("gaming_rig_state", nameTranslator: labels);
		options.MapEnum<GamingSessionState>("gaming_session_state", nameTranslator: labels);
		options.MapEnum<RequestStatus>("request_status", nameTranslator: labels);
		options.MapEnum<SmartPlugResetReason>("smart_plug_reset_reason", nameTranslator: labels);
		options.MapEnum<SmartPlugResetState>("smart_plug_reset_state", nameTranslator: labels);
		options.MapEnum<SmartPlugState>("smart_plug_state", nameTranslator: labels);
		options.MapEnum<SmartPlugVendor>("smart_plug_vendor", nameTranslator: labels);
		options.MapEnum<TerminationReason>("termination_reason", nameTranslator: labels);
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// Every IEntityTypeConfiguration in this assembly is applied. A configuration class placed
		// in another assembly is not picked up.
		modelBuilder.ApplyConfigurationsFromAssembly(typeof(TorrariaWebDbContext).Assembly);
	}
}
