/*
 * Up works in two steps: it first rewrites the database's enum annotations so Npgsql creates the
 * bus_auth_mode type, then adds seven columns to gaming_p_cs, one of them typed by that enum. Down
 * runs the same steps in reverse, dropping the columns before restoring the old annotations. That
 * order is required because PostgreSQL will not create a column of a type that does not exist yet,
 * and will not drop a type while a column still uses it. The companion BuildTargetModel in the
 * same partial class records the resulting GamingPC mapping, including these columns, for
 * TorrariaWebDbContext.
 */
using System;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the bus authentication + TPM-enrollment columns to gaming_p_cs
    /// and creates the bus_auth_mode Postgres enum.
    /// Additive only: every new column is nullable or carries the enum's
    /// ClassicToken default, so existing rows remain valid with no backfill.
    /// </summary>
    public partial class BusTpmEnrollment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Create the bus_auth_mode enum type alongside the existing ones.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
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
                .OldAnnotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .OldAnnotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .OldAnnotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .OldAnnotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .OldAnnotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN");

            // This add has to follow the AlterDatabase call above, because its column type is the
            // bus_auth_mode enum created there. Its values are limited to the three labels
            // CLASSIC_TOKEN, ENROLLING and MTLS. The target model maps it to the C# BusAuthMode
            // enum, so changing the enum's members means changing these labels in a new migration
            // as well.
            migrationBuilder.AddColumn<BusAuthMode>(
                name: "bus_auth_mode",
                table: "gaming_p_cs",
                type: "bus_auth_mode",
                nullable: false,
                defaultValue: BusAuthMode.CLASSIC_TOKEN);

            // Rows that existed before this migration get NULL here and in the next column, since
            // neither has a default.
            migrationBuilder.AddColumn<DateTime>(
                name: "bus_cert_enrolled_at",
                table: "gaming_p_cs",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "bus_cert_not_after",
                table: "gaming_p_cs",
                type: "timestamp with time zone",
                nullable: true);

            // No index is defined on this column, either in this migration or in the target model,
            // and nothing makes its values unique.
            migrationBuilder.AddColumn<string>(
                name: "bus_cert_thumbprint",
                table: "gaming_p_cs",
                type: "text",
                nullable: true);

            // The schema does not link this column to the two timestamp columns after it. The
            // database accepts any mix of NULL and non-NULL values across the three, so keeping
            // them consistent is the application's job. As with the other new columns, no index or
            // uniqueness rule is defined here.
            migrationBuilder.AddColumn<string>(
                name: "enrollment_token",
                table: "gaming_p_cs",
                type: "text",
                nullable: true);

            // Nullable with no default, so it starts as NULL on every existing row, the same as
            // the expiry column below.
            migrationBuilder.AddColumn<DateTime>(
                name: "enrollment_token_consumed_at",
                table: "gaming_p_cs",
                type: "timestamp with time zone",
                nullable: true);

            // Because there is no database default or check constraint, a row can have an
            // enrollment token with a NULL expiry.
            migrationBuilder.AddColumn<DateTime>(
                name: "enrollment_token_expires_at",
                table: "gaming_p_cs",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping this column has to happen before the AlterDatabase call at the end, which
            // removes the enum type it depends on. Dropping it loses the stored mode of every PC.
            // If Up is then applied again, every row gets CLASSIC_TOKEN back and the six other
            // columns come back as NULL.
            migrationBuilder.DropColumn(
                name: "bus_auth_mode",
                table: "gaming_p_cs");

            // Each drop below removes one column that Up added. The order among them does not
            // matter, since none depends on another.
            migrationBuilder.DropColumn(
                name: "bus_cert_enrolled_at",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "bus_cert_not_after",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "bus_cert_thumbprint",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "enrollment_token",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "enrollment_token_consumed_at",
                table: "gaming_p_cs");

            // This is the last column that Up added. The enum annotations can only be reverted
            // after it, because by this point no column uses bus_auth_mode.
            migrationBuilder.DropColumn(
                name: "enrollment_token_expires_at",
                table: "gaming_p_cs");

            // Restore the previous enum set, which drops the bus_auth_mode type.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:credit_transaction_type", "CREDIT_PURCHASE,MANUAL_CHANGE")
                .Annotation("Npgsql:Enum:currency", "USD")
                .Annotation("Npgsql:Enum:gaming_pc_state", "ACTIVE,DELETED,WAITING_FOR_MAINTENANCE_START,IN_MAINTENANCE,MAINTENANCE_FAILED")
                .Annotation("Npgsql:Enum:gaming_rig_state", "INACTIVE,AVAILABLE,GAMING_SESSION,STOPPING_SESSION,RESETTING,ERROR,RESETTING_VM,VM_RESET_FAILED,CREATING_VM,VM_CREATE_FAILED,DELETING_VM,VM_DELETE_FAILED,DELETED,VM_UKNOWN_STATE,WAITING_FOR_MAINTENANCE_START")
                .Annotation("Npgsql:Enum:gaming_session_state", "PARSEC_LOGIN_PENDING,PARSEC_LOGIN_CONFIRMATION_PENDING,ACTIVE,TERMINATED")
                .Annotation("Npgsql:Enum:request_status", "CREATED,PENDING,PROCESSING,COMPLETED,FAILED,TIMEOUT,CANCELED")
                .Annotation("Npgsql:Enum:status", "ACTIVE,DELETED")
                .Annotation("Npgsql:Enum:termination_reason", "LIMIT_SET_BY_GAMER,NOT_ENOUGH_CREDIT,TERMINATED_BY_USER,INACTIVITY,MAX_SESSION_LENGTH,SESSION_CANCELLED_NO_LOGIN")
                .OldAnnotation("Npgsql:Enum:bus_auth_mode", "CLASSIC_TOKEN,ENROLLING,MTLS")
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
