/*
 * Up adds nullable config_checked_at and non-null config_issues columns to smart_plugs, then
 * creates an after-insert-or-update row trigger on that table; Down undoes these steps in reverse
 * order.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using JalnoNia.Web.Domain.Enums;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class SmartPlugConfigCheck : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "config_checked_at",
                table: "smart_plugs",
                type: "timestamp with time zone",
                nullable: true);

            // The empty-array default gives rows that already exist a value, since PostgreSQL
            // rejects adding a NOT NULL column without a default to a table that has rows.
            migrationBuilder.AddColumn<List<string>>(
                name: "config_issues",
                table: "smart_plugs",
                type: "text[]",
                nullable: false,
                defaultValueSql: "'{}'::text[]");

            // The trigger passes a channel name and three column names as string arguments to
            // public.notify_on_data_change.
            migrationBuilder.Sql(@"
CREATE TRIGGER on_smart_plug_hoster_change
  AFTER INSERT OR UPDATE
  ON public.smart_plugs
  FOR EACH ROW
  EXECUTE PROCEDURE public.notify_on_data_change('hoster_smart_plug_datachange', 'gaming_pc_id', 'state', 'config_issues');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Without IF EXISTS, this statement fails when the trigger is absent.
            migrationBuilder.Sql(@"DROP TRIGGER on_smart_plug_hoster_change ON public.smart_plugs;");

            migrationBuilder.DropColumn(
                name: "config_checked_at",
                table: "smart_plugs");

            migrationBuilder.DropColumn(
                name: "config_issues",
                table: "smart_plugs");
        }
    }
}
