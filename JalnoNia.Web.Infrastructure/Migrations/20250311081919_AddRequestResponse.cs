/*
 * Adds a nullable jsonb "response" column to the requests table on upgrade and drops it again on
 * rollback.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddRequestResponse : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing request rows simply get NULL and no default value is needed.
            migrationBuilder.AddColumn<JsonDocument>(
                name: "response",
                table: "requests",
                type: "jsonb",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column together with any responses already stored in it.
            migrationBuilder.DropColumn(
                name: "response",
                table: "requests");
        }
    }
}
