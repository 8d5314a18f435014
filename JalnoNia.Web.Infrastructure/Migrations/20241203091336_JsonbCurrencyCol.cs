/*
 * Changes the type of the currency_price_per_hour_from column in gaming_rigs from text to jsonb by
 * dropping and re-adding it. Down reverses the change the same way.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class JsonbCurrencyCol : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The drop runs first because the column comes back under the same name, so any stored
            // values are lost rather than converted.
            migrationBuilder.DropColumn(
                name: "currency_price_per_hour_from",
                table: "gaming_rigs");

            // Added as nullable so existing rows need no value.
            migrationBuilder.AddColumn<string>(
                name: "currency_price_per_hour_from",
                table: "gaming_rigs",
                type: "jsonb",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "currency_price_per_hour_from",
                table: "gaming_rigs");

            // The default fills existing rows so that the NOT NULL column can be added.
            migrationBuilder.AddColumn<string>(
                name: "currency_price_per_hour_from",
                table: "gaming_rigs",
                type: "text",
                nullable: false,
                defaultValue: "");
        }
    }
}
