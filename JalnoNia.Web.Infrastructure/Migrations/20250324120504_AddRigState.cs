/*
 * Migration that removes the status column from ten tables and adds the RESETTING_VM label to the
 * gaming_rig_state PostgreSQL enum, with Down undoing both. Up drops the columns first, then
 * restates every Npgsql enum annotation with its old value, so the only difference between old and
 * new is the gaming_rig_state label list. The status enum type itself stays declared in both
 * directions, which lets Down add typed columns back. The paired designer model has no status
 * property on any entity, matching the schema after Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddRigState : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so running Down later cannot recover
            // which rows held DELETED.
            migrationBuilder.DropColumn(
                name: "status",
                table: "users");

            migrationBuilder.DropColumn(
                name: "status",
                table: "requests");

            migrationBuilder.DropColumn(
                name: "status",
                table: "gaming_sessions");

            migrationBuilder.DropColumn(
                name: "status",
                table: "gaming_rigs");

            // The table name gaming_p_cs is used as it stands; it must match the name in the
            // designer model and in the other drops and adds here.
            migrationBuilder.DropColumn(
                name: "status",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "status",
                table: "gamers");

            migrationBuilder.DropColumn(
                name: "status",
                table: "event_logs");

            migrationBuilder.DropColumn(
                name: "status",
                table: "credit_transactions");

            migrationBuilder.DropColumn(
                name: "status",
                table: "credit_offers");

            // Ten tables lose the column in Up: users, requests, gaming_sessions, gaming_rigs,
            // gaming_p_cs, gamers, event_logs, credit_transactions, credit_offers and agents. Down
            // adds it back to the same ten.
            migrationBuilder.DropColumn(
                name: "status",
                table: "agents");

            // In Annotation, gaming_rig_state has thirteen labels, with RESETTING_VM inserted
            // right after RESETING_VM. OldAnnotation has twelve. Both spellings remain valid
            // values. The seven other enums are copied unchanged so they are left as they are.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This is the reverse of the Up annotation: the new list has twelve gaming_rig_state
            // labels and the old one has thirteen. The enum step runs before the columns are
            // re-added. The status type is still declared here, which the columns below depend on.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY");

            // Each re-added column uses the PostgreSQL enum type status and is non-nullable.
            // Existing rows therefore need a value, and defaultValue supplies ACTIVE. For example,
            // a users row that was DELETED before Up comes back as ACTIVE after Down.
            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "users",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "requests",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "gaming_sessions",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            // Like the others, this column gets ACTIVE for every existing gaming_rigs row. That
            // includes rows whose gaming_rig_state is DELETED, so the two columns can disagree
            // after Down.
            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "gaming_rigs",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "gaming_p_cs",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "gamers",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "event_logs",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "credit_transactions",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "credit_offers",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");

            // This is the last of the ten re-added columns. After it, the schema matches the
            // twelve-label rig enum plus a status column on every table.
            migrationBuilder.AddColumn<string>(
                name: "status",
                table: "agents",
                type: "status",
                nullable: false,
                defaultValue: "ACTIVE");
        }
    }
}
