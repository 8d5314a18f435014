/*
 * Adds a required boolean available column to the games table, then marks the rows whose ids are
 * in the fixed id list as available with a raw SQL update. Down drops the column again.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AvailableGames : Migration
    {
        /// <summary>
        /// Steam App IDs of the games the gaming PCs are licensed for.
        /// </summary>
        private static readonly string[] LicensedGameIds = new[]
        {
            "730", "570", "578080", "1808500", "2807960", "1172470", "322170", "2767030", "236390", "3240220", "230410", "3564740", "2694490", "252490", "359550", "227300", "1203220",
            "2507950", "381210", "2246340", "3241660", "1086940", "553850", "3405690", "3527290", "550", "1938090", "440", "2622380", "1091500", "1174180", "646570", "2357570", "284160",
            "108600", "1903340", "990080", "292030", "1973530", "394360", "1623730", "1142710"
        };

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column must exist before the UPDATE below runs. Its false default leaves every
            // unlisted game unavailable. The IN list quotes each id, so "730" and "570" become
            // '730', '570'. Listed ids with no matching row are skipped without error.
            migrationBuilder.AddColumn<bool>(
                name: "available",
                table: "games",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Mark the licensed games as available.
            migrationBuilder.Sql($@"UPDATE games SET available = true WHERE id IN ({string.Join(", ", LicensedGameIds.Select(id => $"'{id}'"))});");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards all availability flags. Running Up again marks only the
            // listed ids as available.
            migrationBuilder.DropColumn(
                name: "available",
                table: "games");
        }
    }
}
