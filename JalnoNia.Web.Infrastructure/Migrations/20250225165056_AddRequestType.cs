/*
 * Adds two required text columns, agent_id and type, to the requests table when applied, and drops
 * both when rolled back, so Down undoes Up.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddRequestType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive the default value, so the non-nullable column can be added to
            // a table that already holds rows.
            migrationBuilder.AddColumn<string>(
                name: "agent_id",
                table: "requests",
                type: "text",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "type",
                table: "requests",
                type: "text",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and reapplying Up brings back only the default.
            migrationBuilder.DropColumn(
                name: "agent_id",
                table: "requests");

            migrationBuilder.DropColumn(
                name: "type",
                table: "requests");
        }
    }
}
