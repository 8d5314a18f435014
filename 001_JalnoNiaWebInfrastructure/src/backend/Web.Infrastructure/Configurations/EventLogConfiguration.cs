using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Infrastructure.Configurations;

public partial class EventLogConfiguration : IEntityTypeConfiguration<EventLog>
{
}
