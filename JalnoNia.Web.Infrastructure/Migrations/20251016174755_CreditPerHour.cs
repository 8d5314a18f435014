/*
 * Renames the per-minute credit price columns to per-hour names and widens credit balances and
 * credit spent from integer to numeric so they can hold fractions; Down undoes both the renames
 * and the type changes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class CreditPerHour : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the column name changes, so stored values keep their numbers: a rate of 2 stays
            // 2 under the new name.
            migrationBuilder.RenameColumn(
                name: "credit_price_per_minute",
                table: "gaming_sessions",
                newName: "credit_price_per_hour");

            migrationBuilder.RenameColumn(
                name: "credit_price_per_minute",
                table: "gaming_rigs",
                newName: "credit_price_per_hour");

            // Going from integer to numeric loses nothing, for example 42 stays 42, and later
            // writes can store fractional credit.
            migrationBuilder.AlterColumn<decimal>(
                name: "credit_spent",
                table: "gaming_sessions",
                type: "numeric",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer");

            migrationBuilder.AlterColumn<decimal>(
                name: "credit",
                table: "gamers",
                type: "numeric",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
                name: "credit_price_per_hour",
                table: "gaming_sessions",
                newName: "credit_price_per_minute");

            migrationBuilder.RenameColumn(
                name: "credit_price_per_hour",
                table: "gaming_rigs",
                newName: "credit_price_per_minute");

            // Integer holds no fraction, so any fractional part of credit spent is not kept when
            // this runs.
            migrationBuilder.AlterColumn<int>(
                name: "credit_spent",
                table: "gaming_sessions",
                type: "integer",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric");

            // The gamer balance is narrowed the same way, so a value such as 12.75 cannot be
            // stored as it is.
            migrationBuilder.AlterColumn<int>(
                name: "credit",
                table: "gamers",
                type: "integer",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric");
        }
    }
}
