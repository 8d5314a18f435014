/*
 * Moves the PostgreSQL schema forward by one step and back again. Up registers a new
 * event_log_severity enum type and four extra termination_reason labels, adds a required severity
 * column to event_logs, and indexes gamers.last_update and event_logs.created. Down undoes the
 * same changes in reverse order, so a rollback leaves the enum sets as they were before. The
 * partial class is bound to TorrariaWebDbContext and this migration id through attributes on its
 * other half, which also holds the target model that EF Core compares against the next change.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class SessionIncidentsAndEventLogSeverity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Annotation lists the enum sets wanted after the step and OldAnnotation the sets
            // before it, and the Npgsql provider derives its enum changes from the difference
            // between the two. Here event_log_severity has no old entry, so it is new, and
            // termination_reason gains SMART_PLUG_AGENT_NOT_RESPONDING,
            // SMART_PLUG_RIG_STUCK_IN_SESSION, SMART_PLUG_RIG_STUCK_STOPPING and RIG_RESTARTED.
            // This call must come before AddColumn, because the severity column is typed by the
            // enum it creates.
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
                .OldAnnotation("Npgsql:Enum:gaming_pc_listing_state", "PREPARING,PENDING,APPROVED,REJECTED,DISABLED,BANNED")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START,INITIALIZING,SETUP_SESSION")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN,TOS_VIOLATION");

            // The column is not nullable, so existing event_logs rows need a value when it is
            // added. The default makes each of them DEBUG; without it the column could not be
            // added to a table that already has rows.
            migrationBuilder.AddColumn<Domain.Enums.EventLogSeverity>(
                name: "severity",
                table: "event_logs",
                type: "event_log_severity",
                nullable: false,
                defaultValue: Domain.Enums.EventLogSeverity.DEBUG);

            // A plain, non-unique index on gamers.last_update, matching ix_gamers_last_update in
            // the target model.
            migrationBuilder.CreateIndex(
                name: "ix_gamers_last_update",
                table: "gamers",
                column: "last_update");

            // A non-unique index on event_logs.created, which sits beside the table's existing
            // per-entity foreign-key indexes.
            migrationBuilder.CreateIndex(
                name: "ix_event_logs_created",
                table: "event_logs",
                column: "created");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are removed first, in the reverse order of the steps in Up, before the
            // column and types they sit beside are changed.
            migrationBuilder.DropIndex(
                name: "ix_gamers_last_update",
                table: "gamers");

            migrationBuilder.DropIndex(
                name: "ix_event_logs_created",
                table: "event_logs");

            // The severity column has to be dropped before the AlterDatabase below removes
            // event_log_severity, because PostgreSQL will not drop an enum type that a column
            // still uses. Any severity values stored in existing rows are lost here.
            migrationBuilder.DropColumn(
                name: "severity",
                table: "event_logs");

            // This mirrors the call in Up with the two sides swapped. The annotations now omit
            // event_log_severity and list termination_reason without its four newer labels, while
            // the old annotations record the wider sets. The provider reads that difference as a
            // removal.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_listing_state", "PREPARING,PENDING,APPROVED,REJECTED,DISABLED,BANNED")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START,INITIALIZING,SETUP_SESSION")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN,TOS_VIOLATION")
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
        }
    }
}
