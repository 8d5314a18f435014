using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using JalnoNia.Web.Infrastructure;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations;

[DbContext(typeof(TorrariaWebDbContext))]
[Migration("20241027073851_GamerManagementEntity_DbMibration")]
public partial class GamerManagementEntity_DbMibration : Migration
{}
