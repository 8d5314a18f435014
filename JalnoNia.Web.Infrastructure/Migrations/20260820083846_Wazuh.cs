/*
 * Adds two columns to the gaming_p_cs table, a nullable report timestamp and a required boolean
 * flag, and Down drops both again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Wazuh : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default.
            migrationBuilder.AddColumn<DateTime>(
                name: "last_wazuh_running_report",
                table: "gaming_p_cs",
                type: "timestamp with time zone",
                nullable: true);

            // A non-nullable column added to a table with rows needs a default, so every existing
            // row starts as false.
            migrationBuilder.AddColumn<bool>(
                name: "wazuh_running",
                table: "gaming_p_cs",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "last_wazuh_running_report",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "wazuh_running",
                table: "gaming_p_cs");
        }
    }
}
