using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace JalnoNia.Web.Infrastructure.Configurations;

public partial class CreditOfferConfiguration : IEntityTypeConfiguration<CreditOffer>
{}
