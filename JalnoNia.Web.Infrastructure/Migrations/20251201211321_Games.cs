/*
 * Moves the PostgreSQL schema one step forward and back again. Up widens the gaming_rig_state enum
 * with STOPPING_SESSION, RESETTING and ERROR, adds six columns to gaming_rigs and creates the
 * games table. Down undoes these steps in reverse order: it drops the table, then the columns,
 * then restores the narrower enum list. BuildTargetModel in the same partial class Games describes
 * the full entity model as it stands once Up has run.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Games : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Annotation carries the enum label lists wanted after Up, and OldAnnotation carries
            // the lists from before it. Of the eight enums, only gaming_rig_state differs: it
            // gains STOPPING_SESSION, RESETTING and ERROR between GAMING_SESSION and RESETTING_VM.
            // The other seven are restated unchanged, so the Npgsql provider finds nothing to
            // alter for them.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN");

            // This column is nullable, so rows already in gaming_rigs get NULL and need no
            // default. The same holds for the three timestamp columns and vnc_password that
            // follow.
            migrationBuilder.AddColumn<string>(
                name: "private_ip",
                table: "gaming_rigs",
                type: "text",
                nullable: true);

            // This matches the model's DateTime? RigRunningConfirmedAt, so existing rigs start
            // with no confirmation time recorded.
            migrationBuilder.AddColumn<DateTime>(
                name: "rig_running_confirmed_at",
                table: "gaming_rigs",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "rig_started_at",
                table: "gaming_rigs",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "rig_state_changed_at",
                table: "gaming_rigs",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "vnc_password",
                table: "gaming_rigs",
                type: "text",
                nullable: true);

            // This column is non-nullable, so existing rows need a value, and defaultValue fills
            // every present rig with 5900. Without it, PostgreSQL rejects adding a NOT NULL column
            // to a table that already holds rows. BuildTargetModel declares VncPort as a plain int
            // with no default, so inserts made through EF Core send the entity's own value.
            migrationBuilder.AddColumn<int>(
                name: "vnc_port",
                table: "gaming_rigs",
                type: "integer",
                nullable: false,
                defaultValue: 5900);

            // The games table has a text primary key, so ids come from the application rather than
            // an identity column. Besides id, only name, free_to_play and fetched_at are NOT NULL.
            migrationBuilder.CreateTable(
                name: "games",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    image_url = table.Column<string>(type: "text", nullable: true),
                    ccu = table.Column<int>(type: "integer", nullable: true),
                    price = table.Column<decimal>(type: "numeric", nullable: true),
                    free_to_play = table.Column<bool>(type: "boolean", nullable: false),
                    developer = table.Column<string>(type: "text", nullable: true),
                    publisher = table.Column<string>(type: "text", nullable: true),
                    owners = table.Column<string>(type: "text", nullable: true),
                    median2weeks = table.Column<int>(type: "integer", nullable: true),
                    rank = table.Column<int>(type: "integer", nullable: true),
                    fetched_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The name pk_games matches HasName in BuildTargetModel and follows the
                    // snake_case pk_ naming used by the other tables.
                    table.PrimaryKey("pk_games", x => x.id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign key points to or from games, so dropping it first does not depend on the
            // gaming_rigs column drops that follow.
            migrationBuilder.DropTable(
                name: "games");

            // Dropping these columns discards whatever was written to them after Up. Running Up
            // again restores vnc_port as 5900 on every row and leaves the other five columns NULL.
            migrationBuilder.DropColumn(
                name: "private_ip",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "rig_running_confirmed_at",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "rig_started_at",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "rig_state_changed_at",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "vnc_password",
                table: "gaming_rigs");

            migrationBuilder.DropColumn(
                name: "vnc_port",
                table: "gaming_rigs");

            // Annotation and OldAnnotation are swapped compared with Up, so the target is the
            // gaming_rig_state list without STOPPING_SESSION, RESETTING and ERROR. This step runs
            // last here, mirroring Up, where the enum change ran first.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN");
        }
    }
}
