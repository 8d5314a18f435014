/*
 * Adds four NOT NULL columns to gaming_p_cs and removes them on rollback. Up fills existing rows
 * through column defaults: the two password columns get literal defaults that are then dropped
 * with raw SQL, while the two boolean flags keep theirs. Down drops all four columns along with
 * any values stored in them.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class MaintenanceSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column needs a default so existing rows can be filled. Once the DROP
            // DEFAULT below runs, every insert must supply this value itself.
            migrationBuilder.AddColumn<string>(
                name: "default_gamer_password",
                table: "gaming_p_cs",
                type: "text",
                nullable: false,
                defaultValue: "<DEFAULT_GAMER_PASSWORD>");

            migrationBuilder.AddColumn<string>(
                name: "default_vnc_password",
                table: "gaming_p_cs",
                type: "text",
                nullable: false,
                defaultValue: "<DEFAULT_VNC_PASSWORD>");

            // defaults were only here to backfill existing PCs — drop them so the
            // application is the single source of initial values on new rows
            migrationBuilder.Sql(
                "ALTER TABLE gaming_p_cs ALTER COLUMN default_gamer_password DROP DEFAULT;");
            migrationBuilder.Sql(
                "ALTER TABLE gaming_p_cs ALTER COLUMN default_vnc_password DROP DEFAULT;");

            // This default stays in the schema, so existing rows and inserts that omit the column
            // get false.
            migrationBuilder.AddColumn<bool>(
                name: "maintenance_hold",
                table: "gaming_p_cs",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // This default of true also stays, so every existing PC starts with this flag enabled.
            migrationBuilder.AddColumn<bool>(
                name: "steam_update_enabled",
                table: "gaming_p_cs",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again refills existing
            // rows from the defaults.
            migrationBuilder.DropColumn(
                name: "default_gamer_password",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "default_vnc_password",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "maintenance_hold",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "steam_update_enabled",
                table: "gaming_p_cs");
        }
    }
}
