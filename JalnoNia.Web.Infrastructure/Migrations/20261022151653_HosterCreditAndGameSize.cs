/*
 * Adds a credit balance and a credit percent to hosters, nullable per-session hoster credit
 * columns to gaming_sessions, and a nullable byte size to games. A check keeps credit_percent
 * between 0 and 100. Down removes the constraint and then each column.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class HosterCreditAndGameSize : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null with a default of 0, so existing hoster rows get a zero
            // balance and the NOT NULL add does not fail.
            migrationBuilder.AddColumn<decimal>(
                name: "credit",
                table: "hosters",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Existing rows receive 50, which already passes the range check added below.
            migrationBuilder.AddColumn<int>(
                name: "credit_percent",
                table: "hosters",
                type: "integer",
                nullable: false,
                defaultValue: 50);

            // The column is nullable, so sessions that predate this column keep null rather than a
            // made-up amount.
            migrationBuilder.AddColumn<decimal>(
                name: "credit_hoster",
                table: "gaming_sessions",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "hoster_credit_percent",
                table: "gaming_sessions",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "size_bytes",
                table: "games",
                type: "bigint",
                nullable: true);

            // The check runs after credit_percent exists and is filled. For example, 50 passes and
            // 150 is rejected.
            migrationBuilder.AddCheckConstraint(
                name: "ck_hosters_credit_percent",
                table: "hosters",
                sql: "credit_percent BETWEEN 0 AND 100");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before credit_percent, the column it references.
            migrationBuilder.DropCheckConstraint(
                name: "ck_hosters_credit_percent",
                table: "hosters");

            migrationBuilder.DropColumn(
                name: "credit",
                table: "hosters");

            migrationBuilder.DropColumn(
                name: "credit_percent",
                table: "hosters");

            migrationBuilder.DropColumn(
                name: "credit_hoster",
                table: "gaming_sessions");

            migrationBuilder.DropColumn(
                name: "hoster_credit_percent",
                table: "gaming_sessions");

            // Dropping size_bytes discards any stored game sizes, and Up does not restore them.
            migrationBuilder.DropColumn(
                name: "size_bytes",
                table: "games");
        }
    }
}
