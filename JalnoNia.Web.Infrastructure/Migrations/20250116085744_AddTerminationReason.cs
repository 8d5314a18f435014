/*
 * An EF Core migration for PostgreSQL that adds a required termination_reason column to the
 * gaming_sessions table, typed by a new database enum of the same name with three labels. Up
 * declares the enum on the database first and then adds the column that uses it. Down runs the
 * same steps in the opposite order, dropping the column before it removes the enum type. The six
 * other enum types appear unchanged in both directions.
 */
using System;
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddTerminationReason : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Annotation gives the full enum set wanted after this step and OldAnnotation gives
            // the set before it. The Npgsql provider compares the two lists, and the only
            // difference is termination_reason, so this step creates that type. It must come
            // before AddColumn, because the new column's type refers to it.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED");

            // The column is not nullable, so existing rows need a value for the column to be
            // added. Each session row already in the table gets LIMIT_SET_BY_GAMER, whatever its
            // real ending was. Without a default, adding this column to a table that already has
            // rows would fail.
            migrationBuilder.AddColumn<TerminationReason>(
                name: "termination_reason",
                table: "gaming_sessions",
                type: "termination_reason",
                nullable: false,
                defaultValue: TerminationReason.LIMIT_SET_BY_GAMER);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column is dropped first because PostgreSQL cannot drop the termination_reason
            // type while a column still uses it.
            migrationBuilder.DropColumn(
                name: "termination_reason",
                table: "gaming_sessions");

            // Here termination_reason appears only under OldAnnotation, so the provider drops that
            // enum type. The other six types match on both sides and stay unchanged.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .OldAnnotation("Npgsql:Enum:currency", "USD")
                .OldAnnotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,RESETING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER");
        }
    }
}
