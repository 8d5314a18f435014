/*
 * Adds smart-plug tracking to the PostgreSQL schema. Up registers four new enum types, creates the
 * smart_plugs and smart_plug_resets tables with their indexes, seeds smart_plugs from plug ids
 * already stored on gaming_rigs, and attaches three triggers that call the existing
 * notify_on_data_change procedure. The order matters: the enum types must exist before the columns
 * that use them, the tables before the seed insert, and the tables before their triggers. Down
 * undoes these steps in reverse: triggers first, then tables, then the enum types.
 */
using System;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class SmartPlugs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Annotation list is the previous OldAnnotation list plus four smart_plug_* enums,
            // so Npgsql creates only those four types. This step runs first because the state,
            // reason and vendor columns below are typed with them.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:event_log_severity", "DEBUG,INFO,WARNING,CRITICAL")
                .Annotation("Npgsql:Enum:gaming_pc_listing_state", "PREPARING,PENDING,APPROVED,REJECTED,DISABLED,BANNED")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START,INITIALIZING,SETUP_SESSION")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:smart_plug_reset_reason", "AGENT_NOT_RESPONDING,RIG_STUCK_IN_SESSION,RIG_STUCK_STOPPING,TOS_VIOLATION,MANUAL")
                .Annotation("Npgsql:Enum:smart_plug_reset_state", "PENDING,DONE,FAILED,CANCELLED")
                .Annotation("Npgsql:Enum:smart_plug_state", "INITIALIZING,ONLINE,READY,OFFLINE")
                .Annotation("Npgsql:Enum:smart_plug_vendor", "SHELLY")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN,TOS_VIOLATION,SMART_PLUG_AGENT_NOT_RESPONDING,SMART_PLUG_RIG_STUCK_IN_SESSION,SMART_PLUG_RIG_STUCK_STOPPING,RIG_RESTARTED")
                .OldAnnotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:event_log_severity", "DEBUG,INFO,WARNING,CRITICAL")
                .OldAnnotation("Npgsql:Enum:gaming_pc_listing_state", "PREPARING,PENDING,APPROVED,REJECTED,DISABLED,BANNED")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START,INITIALIZING,SETUP_SESSION")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN,TOS_VIOLATION,SMART_PLUG_AGENT_NOT_RESPONDING,SMART_PLUG_RIG_STUCK_IN_SESSION,SMART_PLUG_RIG_STUCK_STOPPING,RIG_RESTARTED");

            // Reset rows have their own text id, so one PC can have many resets over time. The
            // partial unique index further down allows at most one of them to be PENDING.
            // Attempts, next_attempt_at, last_attempt_at and completed_at are plain columns with
            // no database defaults, so the application supplies their values on insert.
            migrationBuilder.CreateTable(
                name: "smart_plug_resets",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    gaming_pc_id = table.Column<string>(type: "text", nullable: false),
                    state = table.Column<SmartPlugResetState>(type: "smart_plug_reset_state", nullable: false),
                    reason = table.Column<SmartPlugResetReason>(type: "smart_plug_reset_reason", nullable: false),
                    requested_by = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    created = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    attempts = table.Column<int>(type: "integer", nullable: false),
                    next_attempt_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    last_attempt_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    error = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    gaming_session_id = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The text id has no database-generated value, so the inserting code must
                    // supply it.
                    table.PrimaryKey("pk_smart_plug_resets", x => x.id);
                    // Deleting a gaming PC cascades to its reset history. The column is
                    // non-nullable, so every reset belongs to exactly one PC.
                    table.ForeignKey(
                        name: "fk_smart_plug_resets_gaming_p_cs_gaming_pc_id",
                        column: x => x.gaming_pc_id,
                        principalTable: "gaming_p_cs",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // The session link is optional. SetNull keeps the reset row when its session
                    // is deleted and only clears gaming_session_id.
                    table.ForeignKey(
                        name: "fk_smart_plug_resets_gaming_sessions_gaming_session_id",
                        column: x => x.gaming_session_id,
                        principalTable: "gaming_sessions",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // The primary key is gaming_pc_id and it is also the foreign key, which makes the
            // relation one-to-one: each PC has at most one plug row. Vendor, state and
            // state_changed_at are required. The device details (device_id, model, firmware,
            // mqtt_password) stay null until filled in later, for example by the seed rows below.
            migrationBuilder.CreateTable(
                name: "smart_plugs",
                columns: table => new
                {
                    gaming_pc_id = table.Column<string>(type: "text", nullable: false),
                    vendor = table.Column<SmartPlugVendor>(type: "smart_plug_vendor", nullable: false),
                    state = table.Column<SmartPlugState>(type: "smart_plug_state", nullable: false),
                    state_changed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    legacy_cloud_id = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    device_id = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    mqtt_password = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    model = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    firmware = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    verified_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    consecutive_resets = table.Column<int>(type: "integer", nullable: false),
                    last_reset_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on the PC id means a second plug for the same PC fails with a primary
                    // key violation. That is why the seed query must emit one row per PC.
                    table.PrimaryKey("pk_smart_plugs", x => x.gaming_pc_id);
                    // A plug row is removed together with its PC.
                    table.ForeignKey(
                        name: "fk_smart_plugs_gaming_p_cs_gaming_pc_id",
                        column: x => x.gaming_pc_id,
                        principalTable: "gaming_p_cs",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index supports queries ordered or filtered by creation time across all PCs.
            migrationBuilder.CreateIndex(
                name: "ix_smart_plug_resets_created",
                table: "smart_plug_resets",
                column: "created");

            // This composite index serves per-PC reset history sorted by time. It also covers
            // lookups on gaming_pc_id alone, since gaming_pc_id is its leading column.
            migrationBuilder.CreateIndex(
                name: "ix_smart_plug_resets_gaming_pc_id_created",
                table: "smart_plug_resets",
                columns: new[] { "gaming_pc_id", "created" });

            // This index backs the nullable session foreign key, so the SetNull update on session
            // delete can find matching rows without a full scan.
            migrationBuilder.CreateIndex(
                name: "ix_smart_plug_resets_gaming_session_id",
                table: "smart_plug_resets",
                column: "gaming_session_id");

            // The partial unique index enforces at most one PENDING reset per PC. DONE, FAILED and
            // CANCELLED rows are not indexed, so any number of them may exist. Inserting a second
            // PENDING row for a PC fails until the first one leaves PENDING. The filter literal
            // must match the enum label exactly.
            migrationBuilder.CreateIndex(
                name: "ix_smart_plug_resets_pending_gaming_pc_id",
                table: "smart_plug_resets",
                column: "gaming_pc_id",
                unique: true,
                filter: "state = 'PENDING'");

            // This index covers only PENDING rows, so a scan for resets whose next_attempt_at has
            // passed skips finished ones.
            migrationBuilder.CreateIndex(
                name: "ix_smart_plug_resets_pending_next_attempt_at",
                table: "smart_plug_resets",
                column: "next_attempt_at",
                filter: "state = 'PENDING'");

            // This seeds one plug per PC from its rigs' shelly_id. Rigs whose shelly_id is null or
            // blank after btrim are skipped. DISTINCT ON, together with ORDER BY gaming_pc_id and
            // last_update DESC, keeps the most recently updated rig per PC. Example: two rigs on
            // PC P, with rig A updated after rig B and carrying shelly_id ' X1 '. P gets one row
            // with legacy_cloud_id 'X1', A's reset counter and last reset time, vendor SHELLY and
            // state INITIALIZING. The gaming_rigs columns are left in place.
            migrationBuilder.Sql(@"
INSERT INTO smart_plugs (gaming_pc_id, vendor, state, state_changed_at, legacy_cloud_id, consecutive_resets, last_reset_at, created)
SELECT DISTINCT ON (r.gaming_pc_id)
       r.gaming_pc_id, 'SHELLY', 'INITIALIZING', now(), btrim(r.shelly_id), r.consecutive_shelly_reset_attempts, r.last_shelly_plug_reset, now()
FROM gaming_rigs r
WHERE r.shelly_id IS NOT NULL AND btrim(r.shelly_id) <> ''
ORDER BY r.gaming_pc_id, r.last_update DESC;");

            // The trigger fires once per inserted reset row. It passes a name plus the id,
            // gaming_pc_id and state column names to the existing procedure. The same arguments
            // are used for state updates below.
            migrationBuilder.Sql(@"
CREATE TRIGGER on_smart_plug_reset_insert
  AFTER INSERT
  ON public.smart_plug_resets
  FOR EACH ROW
  EXECUTE PROCEDURE public.notify_on_data_change('smart_plug_reset_datachange', 'id', 'gaming_pc_id', 'state');", suppressTransaction: false);

            // Updates that leave state unchanged, such as bumping attempts or next_attempt_at, do
            // not fire this trigger. IS DISTINCT FROM also treats a null-to-value change as a
            // change.
            migrationBuilder.Sql(@"
CREATE TRIGGER on_smart_plug_reset_state_change
  AFTER UPDATE
  ON public.smart_plug_resets
  FOR EACH ROW
  WHEN (OLD.state IS DISTINCT FROM NEW.state)
  EXECUTE PROCEDURE public.notify_on_data_change('smart_plug_reset_datachange', 'id', 'gaming_pc_id', 'state');", suppressTransaction: false);

            // smart_plugs gets no insert trigger. The seed rows above and newly created plugs only
            // reach the procedure once their state column changes. The procedure receives
            // gaming_pc_id as the key column because this table has no id column.
            migrationBuilder.Sql(@"
CREATE TRIGGER on_smart_plug_state_change
  AFTER UPDATE
  ON public.smart_plugs
  FOR EACH ROW
  WHEN (OLD.state IS DISTINCT FROM NEW.state)
  EXECUTE PROCEDURE public.notify_on_data_change('smart_plug_datachange', 'gaming_pc_id', 'state');", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Triggers are dropped explicitly, in reverse order of creation, before their tables
            // go away. DROP TRIGGER without IF EXISTS fails if a trigger is already missing.
            migrationBuilder.Sql(@"DROP TRIGGER on_smart_plug_state_change ON public.smart_plugs;", suppressTransaction: false);
            // This removes the update trigger on smart_plug_resets.
            migrationBuilder.Sql(@"DROP TRIGGER on_smart_plug_reset_state_change ON public.smart_plug_resets;", suppressTransaction: false);
            // This removes the insert trigger on smart_plug_resets.
            migrationBuilder.Sql(@"DROP TRIGGER on_smart_plug_reset_insert ON public.smart_plug_resets;", suppressTransaction: false);

            // Dropping the table discards all reset history. Nothing is copied back to
            // gaming_rigs.
            migrationBuilder.DropTable(
                name: "smart_plug_resets");

            // Plug rows are discarded here as well. The shelly columns on gaming_rigs were never
            // altered in Up, so the values they held before the migration remain.
            migrationBuilder.DropTable(
                name: "smart_plugs");

            // This runs after both tables are gone because the four smart_plug_* types are only
            // removed once no column uses them. Here the OldAnnotation list holds them and
            // Annotation omits them.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:event_log_severity", "DEBUG,INFO,WARNING,CRITICAL")
                .Annotation("Npgsql:Enum:gaming_pc_listing_state", "PREPARING,PENDING,APPROVED,REJECTED,DISABLED,BANNED")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START,INITIALIZING,SETUP_SESSION")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN,TOS_VIOLATION,SMART_PLUG_AGENT_NOT_RESPONDING,SMART_PLUG_RIG_STUCK_IN_SESSION,SMART_PLUG_RIG_STUCK_STOPPING,RIG_RESTARTED")
                .OldAnnotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:event_log_severity", "DEBUG,INFO,WARNING,CRITICAL")
                .OldAnnotation("Npgsql:Enum:gaming_pc_listing_state", "PREPARING,PENDING,APPROVED,REJECTED,DISABLED,BANNED")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START,INITIALIZING,SETUP_SESSION")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:smart_plug_reset_reason", "AGENT_NOT_RESPONDING,RIG_STUCK_IN_SESSION,RIG_STUCK_STOPPING,TOS_VIOLATION,MANUAL")
                .OldAnnotation("Npgsql:Enum:smart_plug_reset_state", "PENDING,DONE,FAILED,CANCELLED")
                .OldAnnotation("Npgsql:Enum:smart_plug_state", "INITIALIZING,ONLINE,READY,OFFLINE")
                .OldAnnotation("Npgsql:Enum:smart_plug_vendor", "SHELLY")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN,TOS_VIOLATION,SMART_PLUG_AGENT_NOT_RESPONDING,SMART_PLUG_RIG_STUCK_IN_SESSION,SMART_PLUG_RIG_STUCK_STOPPING,RIG_RESTARTED");
        }
    }
}
