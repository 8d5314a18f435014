/*
 * Adds three nullable columns to the gaming_rigs table: latitude and longitude as double
 * precision, and net_bird_ip as text. Down drops the same three columns, so reverting returns the
 * table to its earlier shape.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddNetBirdRigIpAndGeolocation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and hold NULL until a value is written.
            migrationBuilder.AddColumn<double>(
                name: "latitude",
                table: "gaming_rigs",
                type: "double precision",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "longitude",
                table: "gaming_rigs",
                type: "double precision",
                nullable: true);

            // Stored as unbounded text, with no length or format check in the database.
            migrationBuilder.AddColumn<string>(
                name: "net_bird_ip",
                table: "gaming_rigs",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values already stored in them, so reverting
            // loses that data.
            migrationBuilder.DropColumn(
                name: "latitude",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "longitude",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "net_bird_ip",
                table: "gaming_rigs");
        }
    }
}
