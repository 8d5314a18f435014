using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using JalnoNia.Web.Infrastructure;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations;

public partial class GamerManagementEntity_DbMibration : Migration
{}
