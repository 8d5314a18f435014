/*
 * Moves gaming_p_cs from its old rig-state enum to gaming_pc_state, turns the DELETED state into
 * an is_deleted/deleted_at soft-delete pair, and shrinks gaming_session_state to ACTIVE and
 * TERMINATED. The change trigger is dropped before the column changes and recreated afterwards.
 * Old enum types go through Retire, and Down brings them back through Restore. A DELETED row
 * becomes INACTIVE with is_deleted true, and any state value not in the new list becomes ERROR.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class RenameRigState : Migration
    {
        /// <summary>
        /// Builds a PL/pgSQL block that renames the type to the retired name while any live column
        /// still has that type, and drops it otherwise. Restore only finds types retired as
        /// "&lt;type&gt;_retired".
        /// </summary>
        private static string Retire(string type, string retired) => $@"
DO $$
BEGIN
  IF EXISTS (SELECT 1 FROM pg_attribute WHERE atttypid = 'public.{type}'::regtype AND NOT attisdropped) THEN
    ALTER TYPE public.{type} RENAME TO {retired};
  ELSE
    DROP TYPE public.{type};
  END IF;
END $$;";

        /// <summary>
        /// Builds a PL/pgSQL block that renames "&lt;type&gt;_retired" back to the type if it
        /// exists, or else creates the enum from the given SQL literal list. For example,
        /// "'ACTIVE', 'DELETED'" yields ENUM ('ACTIVE', 'DELETED').
        /// </summary>
        private static string Restore(string type, string values) => $@"
DO $$
BEGIN
  IF EXISTS (SELECT 1 FROM pg_type WHERE typname = '{type}_retired' AND typnamespace = 'public'::regnamespace) THEN
    ALTER TYPE public.{type}_retired RENAME TO {type};
  ELSE
    CREATE TYPE public.{type} AS ENUM ({values});
  END IF;
END $$;";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Applies for the rest of the current transaction: a lock wait longer than ten seconds
            // fails the statement instead of queuing behind other sessions.
            migrationBuilder.Sql(@"SET LOCAL lock_timeout = '10s';");

            // gaming_p_cs: retire rig_state enum -> new gaming_pc_state, replace DELETED with flag
            migrationBuilder.Sql(@"
DROP TRIGGER on_rig_data_change ON public.gaming_p_cs;

CREATE TYPE public.gaming_pc_state AS ENUM ('INACTIVE', 'AVAILABLE', 'GAMING_SESSION', 'STOPPING_SESSION', 'RESETTING', 'ERROR', 'INITIALIZING', 'SETUP_SESSION');

ALTER TABLE gaming_p_cs
  ADD COLUMN is_deleted boolean NOT NULL DEFAULT false,
  ADD COLUMN deleted_at timestamp with time zone NULL;

UPDATE gaming_p_cs SET is_deleted = true, deleted_at = coalesce(rig_state_changed_at, last_update) WHERE rig_state = 'DELETED';

ALTER TABLE gaming_p_cs RENAME COLUMN rig_state TO state;
ALTER TABLE gaming_p_cs RENAME COLUMN rig_state_changed_at TO state_changed_at;

ALTER TABLE gaming_p_cs ALTER COLUMN state TYPE public.gaming_pc_state USING (CASE
  WHEN state::text IN ('INACTIVE', 'AVAILABLE', 'GAMING_SESSION', 'STOPPING_SESSION', 'RESETTING', 'ERROR', 'INITIALIZING', 'SETUP_SESSION') THEN state::text
  WHEN state::text = 'DELETED' THEN 'INACTIVE'
  ELSE 'ERROR' END)::public.gaming_pc_state;");

            // The column already uses gaming_pc_state here, so only other columns with this type
            // can keep it alive.
            migrationBuilder.Sql(Retire("gaming_rig_state", "gaming_rig_state_retired"));

            // gaming_session_state: drop the two deprecated PARSEC_* members
            migrationBuilder.Sql(@"
ALTER TYPE public.gaming_session_state RENAME TO gaming_session_state_old;

CREATE TYPE public.gaming_session_state AS ENUM ('ACTIVE', 'TERMINATED');

ALTER TABLE gaming_sessions ALTER COLUMN state TYPE public.gaming_session_state USING (CASE
  WHEN state::text IN ('ACTIVE', 'TERMINATED') THEN state::text
  ELSE 'TERMINATED' END)::public.gaming_session_state;");

            // The renamed type no longer backs gaming_sessions.state, where PARSEC_* rows were
            // mapped to TERMINATED. Retiring it under gaming_session_state_retired matches what
            // Restore looks for.
            migrationBuilder.Sql(Retire("gaming_session_state_old", "gaming_session_state_retired"));

            // status is an orphan enum (never used by an entity)
            migrationBuilder.Sql(Retire("status", "status_retired"));

            // Recreated after the type change because PostgreSQL will not alter the type of a
            // column used in a trigger definition. It now watches is_deleted too, so a soft delete
            // sends a notification.
            migrationBuilder.Sql(@"
CREATE TRIGGER on_pc_data_change
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN ((OLD.state, OLD.credit_price_per_hour, OLD.cpu_type, OLD.cpu_cores, OLD.gpu_type, OLD.memory_gb, OLD.is_deleted)
        IS DISTINCT FROM (NEW.state, NEW.credit_price_per_hour, NEW.cpu_type, NEW.cpu_cores, NEW.gpu_type, NEW.memory_gb, NEW.is_deleted))
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_pc_datachange', 'id', 'state', 'credit_price_per_hour', 'cpu_type', 'cpu_cores', 'gpu_type', 'memory_gb', 'is_deleted');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"SET LOCAL lock_timeout = '10s';");

            // Dropped first for the same reason, since state is converted back below.
            migrationBuilder.Sql(@"DROP TRIGGER on_pc_data_change ON public.gaming_p_cs;");

            migrationBuilder.Sql(Restore("status", "'ACTIVE', 'DELETED'"));

            // Frees the name so Restore can put back the older type.
            migrationBuilder.Sql(@"ALTER TYPE public.gaming_session_state RENAME TO gaming_session_state_new;");
            migrationBuilder.Sql(Restore("gaming_session_state", "'PARSEC_LOGIN_PENDING', 'PARSEC_LOGIN_CONFIRMATION_PENDING', 'ACTIVE', 'TERMINATED'"));
            // Every value in the new type also exists in the restored one, so a plain text cast
            // succeeds.
            migrationBuilder.Sql(@"
ALTER TABLE gaming_sessions ALTER COLUMN state TYPE public.gaming_session_state USING state::text::public.gaming_session_state;

DROP TYPE public.gaming_session_state_new;");

            // Rows that Up mapped to INACTIVE or ERROR keep those values, because their earlier
            // states were not stored.
            migrationBuilder.Sql(Restore("gaming_rig_state", "'INACTIVE', 'AVAILABLE', 'GAMING_SESSION', 'STOPPING_SESSION', 'RESETTING', 'ERROR', 'RESETTING_VM', 'VM_RESET_FAILED', 'CREATING_VM', 'VM_CREATE_FAILED', 'DELETING_VM', 'VM_DELETE_FAILED', 'DELETED', 'VM_UKNOWN_STATE', 'WAITING_FOR_MAINTENANCE_START', 'INITIALIZING', 'SETUP_SESSION'"));
            // Soft-deleted rows become DELETED again. The deleted_at values are discarded, and the
            // trigger returns to its earlier channel without is_deleted.
            migrationBuilder.Sql(@"
ALTER TABLE gaming_p_cs ALTER COLUMN state TYPE public.gaming_rig_state USING (CASE WHEN is_deleted THEN 'DELETED' ELSE state::text END)::public.gaming_rig_state;

ALTER TABLE gaming_p_cs RENAME COLUMN state TO rig_state;
ALTER TABLE gaming_p_cs RENAME COLUMN state_changed_at TO rig_state_changed_at;

ALTER TABLE gaming_p_cs
  DROP COLUMN is_deleted,
  DROP COLUMN deleted_at;

DROP TYPE public.gaming_pc_state;

CREATE TRIGGER on_rig_data_change
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN ((OLD.rig_state, OLD.credit_price_per_hour, OLD.cpu_type, OLD.cpu_cores, OLD.gpu_type, OLD.memory_gb)
        IS DISTINCT FROM (NEW.rig_state, NEW.credit_price_per_hour, NEW.cpu_type, NEW.cpu_cores, NEW.gpu_type, NEW.memory_gb))
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_rig_datachange', 'id', 'rig_state', 'credit_price_per_hour', 'cpu_type', 'cpu_cores', 'gpu_type', 'memory_gb');");
        }
    }
}
