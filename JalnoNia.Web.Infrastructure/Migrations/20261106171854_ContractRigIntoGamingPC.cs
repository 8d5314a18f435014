/*
 * Moves a PostgreSQL schema, as an Entity Framework Core migration, from a separate gaming_rigs
 * table to rig data held directly on gaming_p_cs. Up drops the triggers that mirrored rows between
 * the two tables and points rig-linked event logs at their PC. It then drops the rig tables and
 * rig foreign-key columns, rewrites the two change-notification triggers, and drops the agent,
 * status and enrollment columns from gaming_p_cs. Down reverses this: it rebuilds gaming_rigs with
 * one rig per PC whose id equals the PC id, and installs the mirroring triggers last. RigColumns
 * feeds the SQL that Columns and Assignments build, and BuildTargetModel records the model that
 * results from Up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to TorrariaWebDbContext. The Migration attribute
    /// gives the id that EF Core stores in its migrations history table. Migrations are applied in
    /// ascending id order, so this one runs after every migration whose id sorts lower and is
    /// rolled back before them.
    /// </summary>
    [DbContext(typeof(TorrariaWebDbContext))]
    [Migration("20261106171854_ContractRigIntoGamingPC")]
    public class ContractRigIntoGamingPC : Migration
    {
        // Columns that are copied and kept in sync between gaming_rigs and gaming_p_cs on rollback.
        private static readonly string[] RigColumns =
        {
            "credit_price_per_hour", "gpu_type", "cpu_type", "memory_gb", "cpu_cores",
            "hardware_report", "hardware_reported_at", "system_disk_gb", "vnc_password",
            "rig_state_changed_at", "net_bird_setup_key_id", "net_bird_setup_key",
            "net_bird_group_id", "net_bird_ip", "latitude", "longitude"
        };

        /// <summary>
        /// Puts the given alias in front of each RigColumns entry and joins the results with
        /// commas. For example, Columns("p") yields "p.credit_price_per_hour, p.gpu_type,
        /// p.cpu_type, ..." ending with "p.longitude". Every call walks the same array, so lists
        /// built for different aliases line up position by position. The row comparisons and the
        /// INSERT ... SELECT in Down depend on that. A name added to RigColumns must exist under
        /// the same name in both gaming_rigs and gaming_p_cs, with types that can be compared and
        /// assigned to each other.
        /// </summary>
        private static string Columns(string alias) => string.Join(", ", RigColumns.Select(c => alias + "." + c));
        /// <summary>
        /// Builds the SET list for the mirroring triggers. Assignments("NEW") yields
        /// "credit_price_per_hour = NEW.credit_price_per_hour,", then a newline and indentation,
        /// then "gpu_type = NEW.gpu_type", and so on through longitude. The left-hand names are
        /// unqualified, so they resolve to whichever table the UPDATE targets; the same text works
        /// for gaming_p_cs and for gaming_rigs. The result has no leading comma, so the caller ends
        /// its own preceding assignment with one. The joiner only changes the layout of the
        /// generated SQL.
        /// </summary>
        private static string Assignments(string source) => string.Join(",\n      ", RigColumns.Select(c => $"{c} = {source}.{c}"));

        /// <summary>
        /// Order matters. Each old sync trigger is dropped before its function, because PostgreSQL
        /// refuses to drop a function that a trigger still uses. Event logs are re-pointed before
        /// gaming_rigs is gone: a log whose gaming_rig_id names rig r1, owned by PC p1, gets
        /// gaming_pc_id p1, but only if its gaming_pc_id is null. A log that already names a PC
        /// keeps that PC. The gaming_rig_id columns, whose foreign keys point at gaming_rigs, are
        /// then dropped, and gaming_rig_game is dropped before the gaming_rigs table it references.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SET LOCAL lasts only until the surrounding transaction ends. Within it, any
            // statement that waits more than ten seconds for a lock is aborted with an error
            // rather than waiting on, which fails the migration instead of leaving it blocked
            // behind long-running queries.
            migrationBuilder.Sql("SET LOCAL lock_timeout = '10s';");

            // The old triggers reference gaming_rigs and would break on the drops below.
            migrationBuilder.Sql(@"
DROP TRIGGER sync_installed_games_to_gaming_rig_game ON public.gaming_pc_games;
DROP FUNCTION public.sync_installed_games_to_gaming_rig_game();
DROP TRIGGER sync_installed_games_to_gaming_pc_games ON public.gaming_rig_game;
DROP FUNCTION public.sync_installed_games_to_gaming_pc_games();
DROP TRIGGER sync_session_rig_and_pc_ids ON public.gaming_sessions;
DROP FUNCTION public.sync_session_rig_and_pc_ids();
DROP TRIGGER sync_rig_columns_to_gaming_rigs ON public.gaming_p_cs;
DROP FUNCTION public.sync_rig_columns_to_gaming_rigs();
DROP TRIGGER sync_rig_columns_to_gaming_p_cs ON public.gaming_rigs;
DROP FUNCTION public.sync_rig_columns_to_gaming_p_cs();");

            // Move event logs from the rig onto the PC before gaming_rigs is dropped.
            migrationBuilder.Sql(@"
UPDATE event_logs e
SET gaming_pc_id = r.gaming_pc_id
FROM gaming_rigs r
WHERE r.id = e.gaming_rig_id AND e.gaming_pc_id IS NULL;

ALTER TABLE event_logs DROP COLUMN gaming_rig_id;
ALTER TABLE gaming_sessions DROP COLUMN gaming_rig_id;
DROP TABLE gaming_rig_game;
DROP TABLE gaming_rigs;");

            // Both notification triggers are dropped and recreated with WHEN clauses that read
            // only columns surviving this migration. The definitions Down restores read
            // agent_online and status, and a trigger whose WHEN clause reads a column depends on
            // it, so the column drops below would fail while those definitions remained.
            // on_pc_data_change now fires only when state changes, and passes id and state to
            // notify_on_data_change. on_pc_hoster_data_change fires only for rows with a non-null
            // hoster_id whose state, listing_state, listing_note or paused_by_hoster changed. IS
            // DISTINCT FROM treats two nulls as equal, so a change from null to null does not
            // fire.
            migrationBuilder.Sql(@"
DROP TRIGGER on_pc_data_change ON public.gaming_p_cs;

CREATE TRIGGER on_pc_data_change
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN (OLD.state IS DISTINCT FROM NEW.state)
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_pc_datachange', 'id', 'state');

DROP TRIGGER on_pc_hoster_data_change ON public.gaming_p_cs;

CREATE TRIGGER on_pc_hoster_data_change
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN (NEW.hoster_id IS NOT NULL AND (
       OLD.state IS DISTINCT FROM NEW.state
    OR OLD.listing_state IS DISTINCT FROM NEW.listing_state
    OR OLD.listing_note IS DISTINCT FROM NEW.listing_note
    OR OLD.paused_by_hoster IS DISTINCT FROM NEW.paused_by_hoster))
  EXECUTE PROCEDURE public.notify_on_data_change('hoster_gaming_pc_datachange', 'id', 'hoster_id');");

            // Must follow the trigger rewrite above, because agent_online and status are among the
            // columns dropped here. Dropping the rig_state default means a new gaming_p_cs row has
            // no rig state unless the insert supplies one; Down restores INITIALIZING as the
            // default. The values in the dropped columns are not copied anywhere in this
            // migration. After a rollback those columns come back holding defaults or nulls, and
            // code holds each row's id.
            migrationBuilder.Sql(@"
ALTER TABLE gaming_p_cs
  ALTER COLUMN rig_state DROP DEFAULT,
  DROP COLUMN code,
  DROP COLUMN agent_online,
  DROP COLUMN agent_online_changed_at,
  DROP COLUMN last_status_update,
  DROP COLUMN status,
  DROP COLUMN last_wazuh_running_report,
  DROP COLUMN wazuh_running,
  DROP COLUMN bus_auth_mode,
  DROP COLUMN enrollment_token,
  DROP COLUMN enrollment_token_expires_at,
  DROP COLUMN enrollment_token_consumed_at,
  DROP COLUMN bus_cert_thumbprint,
  DROP COLUMN bus_cert_not_after,
  DROP COLUMN bus_cert_enrolled_at;");
        }

        /// <summary>
        /// Rebuilds the two-table layout in stages whose order matters. The agent and status
        /// columns come back first, because the restored notification triggers read them.
        /// gaming_rigs and its link columns and tables are then created and filled from
        /// gaming_p_cs, gaming_sessions and gaming_pc_games. The mirroring triggers are created
        /// last, so the bulk copies do not fire them. For every copied row, a rig's id equals its
        /// PC's id, which lets session and game rows reuse their gaming_pc_id values as rig ids.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Applies the same ten-second lock wait limit as Up, scoped to the transaction that
            // runs Down.
            migrationBuilder.Sql("SET LOCAL lock_timeout = '10s';");

            // New NOT NULL columns get defaults so that the ALTER succeeds on existing rows. The
            // boolean flags start false, agent_online_changed_at takes the literal shown, and
            // bus_auth_mode starts at CLASSIC_TOKEN, a label of the bus_auth_mode enum type that
            // the model still declares. code is added nullable, filled from id, then made NOT NULL
            // and unique. The unique index cannot fail because id is the primary key: a PC with id
            // pc-7 gets code pc-7. The remaining columns come back null.
            migrationBuilder.Sql(@"
ALTER TABLE gaming_p_cs
  ALTER COLUMN rig_state SET DEFAULT 'INITIALIZING',
  ADD code text,
  ADD agent_online boolean NOT NULL DEFAULT false,
  ADD agent_online_changed_at timestamp with time zone NOT NULL DEFAULT '0001-01-01 00:00:00',
  ADD last_status_update timestamp with time zone,
  ADD status jsonb,
  ADD last_wazuh_running_report timestamp with time zone,
  ADD wazuh_running boolean NOT NULL DEFAULT false,
  ADD bus_auth_mode bus_auth_mode NOT NULL DEFAULT 'CLASSIC_TOKEN',
  ADD enrollment_token text,
  ADD enrollment_token_expires_at timestamp with time zone,
  ADD enrollment_token_consumed_at timestamp with time zone,
  ADD bus_cert_thumbprint text,
  ADD bus_cert_not_after timestamp with time zone,
  ADD bus_cert_enrolled_at timestamp with time zone;

UPDATE gaming_p_cs SET code = id;

ALTER TABLE gaming_p_cs ALTER COLUMN code SET NOT NULL;
CREATE UNIQUE INDEX ix_gaming_p_cs_code ON gaming_p_cs (code);");

            // Recreated only after the columns above exist, because both WHEN clauses read
            // agent_online and the hoster trigger also reads status. Compared with Up's versions,
            // a change in agent_online also fires on_pc_data_change, which then passes
            // agent_online to notify_on_data_change as an extra argument. Changes in agent_online
            // or status also fire the hoster notification, provided hoster_id is set. DROP TRIGGER
            // is used without IF EXISTS, so the triggers Up created must be present or Down stops
            // here.
            migrationBuilder.Sql(@"
DROP TRIGGER on_pc_hoster_data_change ON public.gaming_p_cs;

CREATE TRIGGER on_pc_hoster_data_change
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN (NEW.hoster_id IS NOT NULL AND (
       OLD.state IS DISTINCT FROM NEW.state
    OR OLD.agent_online IS DISTINCT FROM NEW.agent_online
    OR OLD.listing_state IS DISTINCT FROM NEW.listing_state
    OR OLD.listing_note IS DISTINCT FROM NEW.listing_note
    OR OLD.paused_by_hoster IS DISTINCT FROM NEW.paused_by_hoster
    OR OLD.status IS DISTINCT FROM NEW.status))
  EXECUTE PROCEDURE public.notify_on_data_change('hoster_gaming_pc_datachange', 'id', 'hoster_id');

DROP TRIGGER on_pc_data_change ON public.gaming_p_cs;

CREATE TRIGGER on_pc_data_change
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN (OLD.state IS DISTINCT FROM NEW.state OR OLD.agent_online IS DISTINCT FROM NEW.agent_online)
  EXECUTE PROCEDURE public.notify_on_data_change('gaming_pc_datachange', 'id', 'state', 'agent_online');");

            // Each gaming_p_cs row becomes exactly one rig with the same id and gaming_pc_id.
            // gaming_p_cs holds no values for seq, vnc_port or the reset-attempt counter, so these
            // NOT NULL columns get the fixed values 1, 5900 and 0; created and last_update are
            // copied. internal_name falls back to an empty string because the rig column is NOT
            // NULL. state is also NOT NULL, so the copy needs rig_state set on every PC row. The
            // partial unique index allows at most one non-DELETED rig per PC, and the sync
            // triggers rely on that when they match by gaming_pc_id. The rig-only columns after
            // longitude start null.
            migrationBuilder.Sql($@"
CREATE TABLE gaming_rigs (
  id text NOT NULL,
  gaming_pc_id text NOT NULL,
  internal_name text NOT NULL,
  state gaming_rig_state NOT NULL,
  seq integer NOT NULL,
  vnc_port integer NOT NULL,
  consecutive_shelly_reset_attempts integer NOT NULL,
  created timestamp with time zone NOT NULL,
  last_update timestamp with time zone NOT NULL,
  credit_price_per_hour integer,
  gpu_type text,
  cpu_type text,
  memory_gb integer,
  cpu_cores integer,
  hardware_report jsonb,
  hardware_reported_at timestamp with time zone,
  system_disk_gb integer,
  vnc_password text,
  rig_state_changed_at timestamp with time zone,
  net_bird_setup_key_id text,
  net_bird_setup_key text,
  net_bird_group_id text,
  net_bird_ip text,
  latitude double precision,
  longitude double precision,
  allavia_benchmark_score integer,
  gpu_instance_id text,
  gpu_location_path text,
  last_shelly_plug_reset timestamp with time zone,
  private_ip text,
  rig_running_confirmed_at timestamp with time zone,
  rig_started_at timestamp with time zone,
  running_vm_confirmed_at timestamp with time zone,
  shelly_id text,
  vm_name text,
  vm_password text,
  CONSTRAINT pk_gaming_rigs PRIMARY KEY (id),
  CONSTRAINT fk_gaming_rigs_gaming_p_cs_gaming_pc_id FOREIGN KEY (gaming_pc_id) REFERENCES gaming_p_cs (id) ON DELETE CASCADE
);
CREATE UNIQUE INDEX ix_gaming_rigs_gaming_pc_id ON gaming_rigs (gaming_pc_id) WHERE state <> 'DELETED';

INSERT INTO gaming_rigs (id, gaming_pc_id, internal_name, state, seq, vnc_port, consecutive_shelly_reset_attempts, created, last_update, {string.Join(", ", RigColumns)})
SELECT p.id, p.id, COALESCE(p.internal_name, ''), p.rig_state, 1, 5900, 0, p.created, p.last_update, {Columns("p")}
FROM gaming_p_cs p;");

            // Each copied rig shares its PC's id, so gaming_pc_id values also serve as rig ids. A
            // session on PC p1 gets gaming_rig_id p1, which matches a gaming_rigs row, so the
            // foreign key added afterwards validates. on_sessions_data_change is switched off only
            // around the bulk UPDATE, so the backfill does not fire it for every session row. The
            // session sync trigger does not exist yet at this point. event_logs.gaming_rig_id is
            // added without a backfill and stays null. gaming_rig_game rows reuse the
            // gaming_pc_games ids, which is how the game mirroring triggers below pair rows on the
            // two sides.
            migrationBuilder.Sql(@"
ALTER TABLE gaming_sessions ADD gaming_rig_id text;

ALTER TABLE gaming_sessions DISABLE TRIGGER on_sessions_data_change;
UPDATE gaming_sessions SET gaming_rig_id = gaming_pc_id;
ALTER TABLE gaming_sessions ENABLE TRIGGER on_sessions_data_change;

CREATE INDEX ix_gaming_sessions_gaming_rig_id ON gaming_sessions (gaming_rig_id);
ALTER TABLE gaming_sessions
  ADD CONSTRAINT fk_gaming_sessions_gaming_rigs_gaming_rig_id FOREIGN KEY (gaming_rig_id) REFERENCES gaming_rigs (id) ON DELETE CASCADE;

ALTER TABLE event_logs ADD gaming_rig_id text;
CREATE INDEX ix_event_logs_gaming_rig_id ON event_logs (gaming_rig_id);
ALTER TABLE event_logs
  ADD CONSTRAINT fk_event_logs_gaming_rigs_gaming_rig_id FOREIGN KEY (gaming_rig_id) REFERENCES gaming_rigs (id);

CREATE TABLE gaming_rig_game (
  id text NOT NULL,
  gaming_rig_id text NOT NULL,
  game_id text NOT NULL,
  created timestamp with time zone NOT NULL,
  CONSTRAINT pk_gaming_rig_game PRIMARY KEY (id),
  CONSTRAINT fk_gaming_rig_game_games_game_id FOREIGN KEY (game_id) REFERENCES games (id) ON DELETE CASCADE,
  CONSTRAINT fk_gaming_rig_game_gaming_rigs_gaming_rig_id FOREIGN KEY (gaming_rig_id) REFERENCES gaming_rigs (id) ON DELETE CASCADE
);
CREATE INDEX ix_gaming_rig_game_game_id ON gaming_rig_game (game_id);
CREATE INDEX ix_gaming_rig_game_gaming_rig_id ON gaming_rig_game (gaming_rig_id);

INSERT INTO gaming_rig_game (id, gaming_rig_id, game_id, created)
SELECT g.id, g.gaming_pc_id, g.game_id, g.created
FROM gaming_pc_games g;");

            // Mirrors rig changes onto the owning PC row. The depth check stops the echo with the
            // PC-to-rig trigger: a rig UPDATE runs this function at depth 1, and its write to
            // gaming_p_cs fires sync_rig_columns_to_gaming_rigs at depth 2, which returns at once.
            // Rig writes made from inside another trigger are therefore not mirrored. Inserting a
            // rig that is already DELETED, or updating one that was already DELETED, is ignored,
            // while a change into DELETED is copied. The IS DISTINCT FROM guard skips the UPDATE
            // when none of the synced values differ, so a change only to vnc_port leaves
            // gaming_p_cs untouched.
            migrationBuilder.Sql($@"
CREATE FUNCTION public.sync_rig_columns_to_gaming_p_cs()
  RETURNS trigger
  LANGUAGE plpgsql
AS $BODY$
BEGIN
  IF pg_trigger_depth() > 1 THEN
    RETURN NULL;
  END IF;

  IF NEW.state = 'DELETED' THEN
    IF TG_OP = 'INSERT' THEN
      RETURN NULL;
    END IF;

    IF OLD.state = 'DELETED' THEN
      RETURN NULL;
    END IF;
  END IF;

  UPDATE gaming_p_cs p
  SET rig_state = NEW.state,
      internal_name = NEW.internal_name,
      {Assignments("NEW")}
  WHERE p.id = NEW.gaming_pc_id
    AND (p.rig_state, p.internal_name, {Columns("p")}) IS DISTINCT FROM (NEW.state, NEW.internal_name, {Columns("NEW")});

  RETURN NULL;
END
$BODY$;

CREATE TRIGGER sync_rig_columns_to_gaming_p_cs
  AFTER INSERT OR UPDATE
  ON public.gaming_rigs
  FOR EACH ROW
  EXECUTE PROCEDURE public.sync_rig_columns_to_gaming_p_cs();");

            // Mirrors PC changes onto the PC's non-DELETED rig, which the partial unique index
            // limits to one. The WHEN clause fires it only when rig_state, internal_name or a
            // RigColumns column actually changed, so other PC updates skip it entirely. A null
            // internal_name on the PC keeps the rig's current name, because the rig column is NOT
            // NULL, and last_update is stamped with now(). Setting rig_state to null on a PC with
            // a live rig makes this UPDATE violate gaming_rigs.state NOT NULL, which fails the
            // statement. A PC whose only rig is DELETED updates nothing.
            migrationBuilder.Sql($@"
CREATE FUNCTION public.sync_rig_columns_to_gaming_rigs()
  RETURNS trigger
  LANGUAGE plpgsql
AS $BODY$
BEGIN
  IF pg_trigger_depth() > 1 THEN
    RETURN NULL;
  END IF;

  UPDATE gaming_rigs r
  SET state = NEW.rig_state,
      internal_name = COALESCE(NEW.internal_name, r.internal_name),
      last_update = now(),
      {Assignments("NEW")}
  WHERE r.gaming_pc_id = NEW.id
    AND r.state <> 'DELETED';

  RETURN NULL;
END
$BODY$;

CREATE TRIGGER sync_rig_columns_to_gaming_rigs
  AFTER UPDATE
  ON public.gaming_p_cs
  FOR EACH ROW
  WHEN ((OLD.rig_state, OLD.internal_name, {Columns("OLD")}) IS DISTINCT FROM (NEW.rig_state, NEW.internal_name, {Columns("NEW")}))
  EXECUTE PROCEDURE public.sync_rig_columns_to_gaming_rigs();");

            // A BEFORE trigger that fills in whichever of a session's two ids is missing, so code
            // that writes only one of them ends up storing both. With gaming_rig_id r1 and no PC
            // id, gaming_pc_id becomes r1's PC. With gaming_pc_id p1 and no rig id, gaming_rig_id
            // becomes p1's non-DELETED rig. If no row matches, SELECT INTO leaves the field null.
            // Rows with both ids set, or neither, are stored as given. Returning NEW is what makes
            // the assigned values part of the row that is written.
            migrationBuilder.Sql(@"
CREATE FUNCTION public.sync_session_rig_and_pc_ids()
  RETURNS trigger
  LANGUAGE plpgsql
AS $BODY$
BEGIN
  IF NEW.gaming_pc_id IS NULL AND NEW.gaming_rig_id IS NOT NULL THEN
    SELECT r.gaming_pc_id INTO NEW.gaming_pc_id FROM gaming_rigs r WHERE r.id = NEW.gaming_rig_id;
  ELSIF NEW.gaming_rig_id IS NULL AND NEW.gaming_pc_id IS NOT NULL THEN
    SELECT r.id INTO NEW.gaming_rig_id FROM gaming_rigs r WHERE r.gaming_pc_id = NEW.gaming_pc_id AND r.state <> 'DELETED';
  END IF;

  RETURN NEW;
END
$BODY$;

CREATE TRIGGER sync_session_rig_and_pc_ids
  BEFORE INSERT OR UPDATE
  ON public.gaming_sessions
  FOR EACH ROW
  EXECUTE PROCEDURE public.sync_session_rig_and_pc_ids();");

            // Two mirror-image AFTER triggers keep gaming_rig_game and gaming_pc_games in step by
            // sharing row ids. An insert on either side copies the row under the same id,
            // translating the rig id to a PC id, or back, through gaming_rigs. Rows whose rig is
            // DELETED are not copied. ON CONFLICT (id) DO NOTHING leaves any existing row with
            // that id alone. A delete removes the row with OLD.id on the other side. The depth
            // check makes the echo from the opposite trigger return immediately. Neither trigger
            // fires on UPDATE, so edits to an existing row are not mirrored.
            migrationBuilder.Sql(@"
CREATE FUNCTION public.sync_installed_games_to_gaming_pc_games()
  RETURNS trigger
  LANGUAGE plpgsql
AS $BODY$
BEGIN
  IF pg_trigger_depth() > 1 THEN
    RETURN NULL;
  END IF;

  IF TG_OP = 'INSERT' THEN
    INSERT INTO gaming_pc_games (id, gaming_pc_id, game_id, created)
    SELECT NEW.id, r.gaming_pc_id, NEW.game_id, NEW.created
    FROM gaming_rigs r
    WHERE r.id = NEW.gaming_rig_id AND r.state <> 'DELETED'
    ON CONFLICT (id) DO NOTHING;
  ELSE
    DELETE FROM gaming_pc_games WHERE id = OLD.id;
  END IF;

  RETURN NULL;
END
$BODY$;

CREATE TRIGGER sync_installed_games_to_gaming_pc_games
  AFTER INSERT OR DELETE
  ON public.gaming_rig_game
  FOR EACH ROW
  EXECUTE PROCEDURE public.sync_installed_games_to_gaming_pc_games();

CREATE FUNCTION public.sync_installed_games_to_gaming_rig_game()
  RETURNS trigger
  LANGUAGE plpgsql
AS $BODY$
BEGIN
  IF pg_trigger_depth() > 1 THEN
    RETURN NULL;
  END IF;

  IF TG_OP = 'INSERT' THEN
    INSERT INTO gaming_rig_game (id, gaming_rig_id, game_id, created)
    SELECT NEW.id, r.id, NEW.game_id, NEW.created
    FROM gaming_rigs r
    WHERE r.gaming_pc_id = NEW.gaming_pc_id AND r.state <> 'DELETED'
    ON CONFLICT (id) DO NOTHING;
  ELSE
    DELETE FROM gaming_rig_game WHERE id = OLD.id;
  END IF;

  RETURN NULL;
END
$BODY$;

CREATE TRIGGER sync_installed_games_to_gaming_rig_game
  AFTER INSERT OR DELETE
  ON public.gaming_pc_games
  FOR EACH ROW
  EXECUTE PROCEDURE public.sync_installed_games_to_gaming_rig_game();");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 63 is PostgreSQL's limit on identifier length. EF Core shortens any generated
            // constraint or index name longer than that.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Each HasPostgresEnum declares a PostgreSQL enum type by name, with its labels in
            // order. PostgreSQL sorts enum values by that declared order, and the labels must
            // match the strings stored in the database exactly. bus_auth_mode stays declared after
            // Up because the Agent owned type still maps a column of that type, and the column
            // Down re-adds on gaming_p_cs needs it.
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "bus_auth_mode", new[] { "CLASSIC_TOKEN", "ENROLLING", "MTLS" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "credit_transaction_type", new[] { "CREDIT_PURCHASE", "MANUAL_CHANGE" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "currency", new[] { "USD" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "event_log_severity", new[] { "DEBUG", "INFO", "WARNING", "CRITICAL" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_pc_listing_state", new[] { "PREPARING", "PENDING", "APPROVED", "REJECTED", "DISABLED", "BANNED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_pc_state", new[] { "ACTIVE", "DELETED", "WAITING_FOR_MAINTENANCE_START", "IN_MAINTENANCE", "MAINTENANCE_FAILED" });
            // This is the type of rig_state on gaming_p_cs and of state on the gaming_rigs table
            // that Down rebuilds. It contains DELETED, which the Down triggers and the partial
            // index treat as a retired rig, and INITIALIZING, which Down restores as the rig_state
            // default.
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_rig_state", new[] { "INACTIVE", "AVAILABLE", "GAMING_SESSION", "STOPPING_SESSION", "RESETTING", "ERROR", "RESETTING_VM", "VM_RESET_FAILED", "CREATING_VM", "VM_CREATE_FAILED", "DELETING_VM", "VM_DELETE_FAILED", "DELETED", "VM_UKNOWN_STATE", "WAITING_FOR_MAINTENANCE_START", "INITIALIZING", "SETUP_SESSION" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_session_state", new[] { "PARSEC_LOGIN_PENDING", "PARSEC_LOGIN_CONFIRMATION_PENDING", "ACTIVE", "TERMINATED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "request_status", new[] { "CREATED", "PENDING", "PROCESSING", "COMPLETED", "FAILED", "TIMEOUT", "CANCELED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "smart_plug_reset_reason", new[] { "AGENT_NOT_RESPONDING", "RIG_STUCK_IN_SESSION", "RIG_STUCK_STOPPING", "TOS_VIOLATION", "MANUAL" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "smart_plug_reset_state", new[] { "PENDING", "DONE", "FAILED", "CANCELLED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "smart_plug_state", new[] { "INITIALIZING", "ONLINE", "READY", "OFFLINE" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "smart_plug_vendor", new[] { "SHELLY" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "status", new[] { "ACTIVE", "DELETED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "termination_reason", new[] { "LIMIT_SET_BY_GAMER", "NOT_ENOUGH_CREDIT", "TERMINATED_BY_USER", "INACTIVITY", "MAX_SESSION_LENGTH", "SESSION_CANCELLED_NO_LOGIN", "TOS_VIOLATION", "SMART_PLUG_AGENT_NOT_RESPONDING", "SMART_PLUG_RIG_STUCK_IN_SESSION", "SMART_PLUG_RIG_STUCK_STOPPING", "RIG_RESTARTED", "PHYSICAL_DISPLAY_CONNECTED" });
            // Makes integer keys identity columns generated by default. Every entity below uses a
            // text key, so this sets the convention but generates no value for any key declared
            // here.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Credit offers keyed by text id, with a bonus percentage, a credit amount, a price
            // held as text, and a flag restricting an offer to new gamers.
            modelBuilder.Entity("JalnoNia.Web.Domain.CreditOffer", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    // ValueGeneratedOnAdd with a default of 10 means that on insert, EF Core omits
                    // the column when the property still holds the CLR default 0, and the database
                    // fills in 10. An offer created with bonus 0 through EF therefore ends up with
                    // 10.
                    b.Property<int>("BonusPercent")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("bonus_percent")
                        .HasDefaultValue(10);

                    b.Property<int>("CreditAmount")
                        .HasColumnType("integer")
                        .HasColumnName("credit_amount");

                    b.Property<string>("CurrencyPrice")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("currency_price");

                    b.Property<bool>("OnlyForNewGamers")
                        .HasColumnType("boolean")
                        .HasColumnName("only_for_new_gamers");

                    b.HasKey("Id")
                        .HasName("pk_credit_offers");

                    // Unique, so each credit amount can back only one offer. Inserting a second
                    // offer with the same amount fails at the database.
                    b.HasIndex("CreditAmount")
                        .IsUnique()
                        .HasDatabaseName("ix_credit_offers_credit_amount");

                    b.ToTable("credit_offers", (string)null);
                });

            // Credit movements per gamer. CreditAmount is numeric and required, while Currency and
            // CurrencyAmount are nullable. The relationship further down sets Restrict on delete,
            // so a gamer with transactions cannot be deleted.
            modelBuilder.Entity("JalnoNia.Web.Domain.CreditTransaction", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<decimal>("CreditAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("credit_amount");

                    b.Property<JalnoNia.Web.Domain.Enums.Currency?>("Currency")
                        .HasColumnType("currency")
                        .HasColumnName("currency");

                    b.Property<decimal?>("CurrencyAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("currency_amount");

                    b.Property<string>("GamerId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gamer_id");

                    b.Property<string>("PaymentUniqueId")
                        .HasColumnType("text")
                        .HasColumnName("payment_unique_id");

                    b.Property<JalnoNia.Web.Domain.Enums.CreditTransactionType>("Type")
                        .HasColumnType("credit_transaction_type")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_credit_transactions");

                    b.HasIndex("GamerId")
                        .HasDatabaseName("ix_credit_transactions_gamer_id");

                    // Unique over payment_unique_id. PostgreSQL lets any number of rows hold null
                    // in a unique index, so only non-null payment ids must differ from each other.
                    b.HasIndex("PaymentUniqueId")
                        .IsUnique()
                        .HasDatabaseName("ix_credit_transactions_payment_unique_id");

                    b.ToTable("credit_transactions", (string)null);
                });

            // After Up, an event log can reference a gamer, a PC and a session, but no longer a
            // rig; Up re-pointed rig-linked logs to their PC. Each of the three references and the
            // created timestamp has its own index. Metadata is required text, while Description is
            // optional.
            modelBuilder.Entity("JalnoNia.Web.Domain.EventLog", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("description");

                    b.Property<string>("GamerId")
                        .HasColumnType("text")
                        .HasColumnName("gamer_id");

                    b.Property<string>("GamingPCId")
                        .HasColumnType("text")
                        .HasColumnName("gaming_pc_id");

                    b.Property<string>("GamingSessionId")
                        .HasColumnType("text")
                        .HasColumnName("gaming_session_id");

                    b.Property<string>("ManagerFullName")
                        .HasColumnType("text")
                        .HasColumnName("manager_full_name");

                    b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("metadata");

                    b.Property<JalnoNia.Web.Domain.Enums.EventLogSeverity>("Severity")
                        .HasColumnType("event_log_severity")
                        .HasColumnName("severity");

                    b.HasKey("Id")
                        .HasName("pk_event_logs");

                    b.HasIndex("Created")
                        .HasDatabaseName("ix_event_logs_created");

                    b.HasIndex("GamerId")
                        .HasDatabaseName("ix_event_logs_gamer_id");

                    b.HasIndex("GamingPCId")
                        .HasDatabaseName("ix_event_logs_gaming_pc_id");

                    b.HasIndex("GamingSessionId")
                        .HasDatabaseName("ix_event_logs_gaming_session_id");

                    b.ToTable("event_logs", (string)null);
                });

            // Game catalog entries keyed by text id. Most statistics, such as Ccu, Rank, Price and
            // SizeBytes, are nullable, while Name and Genres are required.
            modelBuilder.Entity("JalnoNia.Web.Domain.Game", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<bool>("Available")
                        .HasColumnType("boolean")
                        .HasColumnName("available");

                    b.Property<int?>("Ccu")
                        .HasColumnType("integer")
                        .HasColumnName("ccu");

                    b.Property<string>("Developer")
                        .HasColumnType("text")
                        .HasColumnName("developer");

                    b.Property<DateTime>("FetchedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("fetched_at");

                    b.Property<bool>("FreeToPlay")
                        .HasColumnType("boolean")
                        .HasColumnName("free_to_play");

                    // Genres is a primitive collection stored as a PostgreSQL text array. It is
                    // required, so the value must not be null, though it may be an empty array.
                    b.PrimitiveCollection<List<string>>("Genres")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("genres");

                    b.Property<string>("ImageUrl")
                        .HasColumnType("text")
                        .HasColumnName("image_url");

                    b.Property<int?>("Median2Weeks")
                        .HasColumnType("integer")
                        .HasColumnName("median2weeks");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<string>("Owners")
                        .HasColumnType("text")
                        .HasColumnName("owners");

                    b.Property<decimal?>("Price")
                        .HasColumnType("numeric")
                        .HasColumnName("price");

                    b.Property<string>("Publisher")
                        .HasColumnType("text")
                        .HasColumnName("publisher");

                    b.Property<int?>("Rank")
                        .HasColumnType("integer")
                        .HasColumnName("rank");

                    b.Property<long?>("SizeBytes")
                        .HasColumnType("bigint")
                        .HasColumnName("size_bytes");

                    b.HasKey("Id")
                        .HasName("pk_games");

                    b.ToTable("games", (string)null);
                });

            // Gamer accounts with a numeric credit balance, a currency, ban fields, and
            // network-group identifiers. BanReason is limited to 500 characters by its varchar
            // length.
            modelBuilder.Entity("JalnoNia.Web.Domain.Gamer", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<string>("BanReason")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)")
                        .HasColumnName("ban_reason");

                    b.Property<DateTime?>("BannedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("banned_at");

                    b.Property<string>("BannedBy")
                        .HasColumnType("text")
                        .HasColumnName("banned_by");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<decimal>("Credit")
                        .HasColumnType("numeric")
                        .HasColumnName("credit");

                    b.Property<JalnoNia.Web.Domain.Enums.Currency>("Currency")
                        .HasColumnType("currency")
                        .HasColumnName("currency");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("email");

                    b.Property<string>("FirebaseId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("firebase_id");

                    b.Property<bool>("IsBanned")
                        .HasColumnType("boolean")
                        .HasColumnName("is_banned");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<string>("NetBirdGroupId")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_group_id");

                    b.Property<string>("NetBirdSetupKey")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_setup_key");

                    b.Property<string>("NetBirdSetupKeyId")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_setup_key_id");

                    b.Property<string>("Nickname")
                        .HasColumnType("text")
                        .HasColumnName("nickname");

                    b.Property<int>("Score")
                        .HasColumnType("integer")
                        .HasColumnName("score");

                    b.HasKey("Id")
                        .HasName("pk_gamers");

                    // Unique, so two gamers cannot share an email. The index is on the plain text
                    // column, so the comparison is exact and case-sensitive.
                    b.HasIndex("Email")
                        .IsUnique()
                        .HasDatabaseName("ix_gamers_email");

                    b.HasIndex("FirebaseId")
                        .IsUnique()
                        .HasDatabaseName("ix_gamers_firebase_id");

                    b.HasIndex("LastUpdate")
                        .HasDatabaseName("ix_gamers_last_update");

                    b.ToTable("gamers", (string)null);
                });

            // The PC half of gaming_p_cs. The hardware, pricing and rig state columns on the same
            // table are mapped by GamingRig. State here is a string property stored in the
            // gaming_pc_state enum column named state, which is the column the recreated
            // notification triggers watch.
            modelBuilder.Entity("JalnoNia.Web.Domain.GamingPC", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<string>("DefaultGamerPassword")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("default_gamer_password");

                    b.Property<string>("DefaultVncPassword")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("default_vnc_password");

                    b.Property<string>("HosterId")
                        .HasColumnType("text")
                        .HasColumnName("hoster_id");

                    // GamingPC and GamingRig both map internal_name on the same table. EF Core
                    // marks such a column shared between split entities as
                    // ValueGeneratedOnUpdateSometimes, and a write through either entity lands in
                    // the one column.
                    b.Property<string>("InternalName")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("text")
                        .HasColumnName("internal_name");

                    b.Property<string>("InternalNote")
                        .HasMaxLength(30)
                        .HasColumnType("character varying(30)")
                        .HasColumnName("internal_note");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<string>("ListingNote")
                        .HasColumnType("text")
                        .HasColumnName("listing_note");

                    b.Property<JalnoNia.Web.Domain.Enums.GamingPCListingState>("ListingState")
                        .HasColumnType("gaming_pc_listing_state")
                        .HasColumnName("listing_state");

                    b.Property<bool>("MaintenanceHold")
                        .HasColumnType("boolean")
                        .HasColumnName("maintenance_hold");

                    b.Property<int?>("PageFileSizeMb")
                        .HasColumnType("integer")
                        .HasColumnName("page_file_size_mb");

                    b.Property<bool>("PausedByHoster")
                        .HasColumnType("boolean")
                        .HasColumnName("paused_by_hoster");

                    // The CLR type is string while the column type is the gaming_pc_state enum, so
                    // a value written here must be one of that enum's labels.
                    b.Property<string>("State")
                        .HasColumnType("gaming_pc_state")
                        .HasColumnName("state");

                    b.Property<bool>("SteamUpdateEnabled")
                        .HasColumnType("boolean")
                        .HasColumnName("steam_update_enabled");

                    b.HasKey("Id")
                        .HasName("pk_gaming_p_cs");

                    b.HasIndex("HosterId")
                        .HasDatabaseName("ix_gaming_p_cs_hoster_id");

                    // Lists the database triggers on the table, including on_pc_data_change, which
                    // Up recreates. The model only names them; their definitions live in the
                    // database.
                    b.ToTable("gaming_p_cs", t =>
                        {
                            t.HasTrigger("on_pc_data_change");

                            t.HasTrigger("on_rig_data_change");

                            // page_file_size_mb may be null, 0, or a value from 1024 through
                            // 131072 inclusive. For example, 512 is rejected while 1024 and 4096
                            // pass.
                            t.HasCheckConstraint("ck_gaming_p_cs_page_file_size_mb", "page_file_size_mb IS NULL OR page_file_size_mb = 0 OR page_file_size_mb BETWEEN 1024 AND 131072");
                        });
                });

            // GamingRig has no table of its own. Its properties are exactly the sixteen RigColumns
            // entries plus internal_name and rig_state, the same set the Down triggers mirror
            // between the two tables.
            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRig", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<int?>("CpuCores")
                        .HasColumnType("integer")
                        .HasColumnName("cpu_cores");

                    b.Property<string>("CpuType")
                        .HasColumnType("text")
                        .HasColumnName("cpu_type");

                    b.Property<int?>("CreditPricePerHour")
                        .HasColumnType("integer")
                        .HasColumnName("credit_price_per_hour");

                    b.Property<string>("GpuType")
                        .HasColumnType("text")
                        .HasColumnName("gpu_type");

                    b.Property<System.Text.Json.JsonDocument>("HardwareReport")
                        .HasColumnType("jsonb")
                        .HasColumnName("hardware_report");

                    b.Property<DateTime?>("HardwareReportedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("hardware_reported_at");

                    b.Property<string>("InternalName")
                        .ValueGeneratedOnUpdateSometimes()
                        .HasColumnType("text")
                        .HasColumnName("internal_name");

                    b.Property<double?>("Latitude")
                        .HasColumnType("double precision")
                        .HasColumnName("latitude");

                    b.Property<double?>("Longitude")
                        .HasColumnType("double precision")
                        .HasColumnName("longitude");

                    b.Property<int?>("MemoryGB")
                        .HasColumnType("integer")
                        .HasColumnName("memory_gb");

                    b.Property<string>("NetBirdGroupId")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_group_id");

                    b.Property<string>("NetBirdIp")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_ip");

                    b.Property<string>("NetBirdSetupKey")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_setup_key");

                    b.Property<string>("NetBirdSetupKeyId")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_setup_key_id");

                    b.Property<DateTime?>("RigStateChangedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rig_state_changed_at");

                    // Reads rig_state, typed gaming_rig_state, not the PC's state column, which is
                    // typed gaming_pc_state.
                    b.Property<string>("State")
                        .HasColumnType("gaming_rig_state")
                        .HasColumnName("rig_state");

                    b.Property<int?>("SystemDiskGB")
                        .HasColumnType("integer")
                        .HasColumnName("system_disk_gb");

                    b.Property<string>("VncPassword")
                        .HasColumnType("text")
                        .HasColumnName("vnc_password");

                    // Left unnamed because GamingPC already names the table's primary key
                    // pk_gaming_p_cs, and both entities share it through Id.
                    b.HasKey("Id");

                    // Maps to the same table as GamingPC, which is what makes this table
                    // splitting. The one-to-one relationship further down pairs the two entities
                    // by Id.
                    b.ToTable("gaming_p_cs", (string)null);
                });

            // Installed-game links. The entity is named for rigs but maps to gaming_pc_games, and
            // its key, index and constraint names keep the gaming_pc_games forms.
            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRigGame", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<string>("GameId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("game_id");

                    // Stored in gaming_pc_id. A rig and its PC share one id, so the value
                    // identifies both, and it is required on every row.
                    b.Property<string>("GamingRigId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gaming_pc_id");

                    b.HasKey("Id")
                        .HasName("pk_gaming_pc_games");

                    b.HasIndex("GameId")
                        .HasDatabaseName("ix_gaming_pc_games_game_id");

                    b.HasIndex("GamingRigId")
                        .HasDatabaseName("ix_gaming_pc_games_gaming_pc_id");

                    b.ToTable("gaming_pc_games", (string)null);
                });

            // Sessions that a gamer runs on a rig, with pricing, paid and free minutes, timing
            // fields, a rating and a termination reason. RatingDescription is limited to 500
            // characters.
            modelBuilder.Entity("JalnoNia.Web.Domain.GamingSession", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<int>("CreditPricePerHour")
                        .HasColumnType("integer")
                        .HasColumnName("credit_price_per_hour");

                    b.Property<decimal>("CreditSpent")
                        .HasColumnType("numeric")
                        .HasColumnName("credit_spent");

                    b.Property<int>("FreeMinutes")
                        .HasColumnType("integer")
                        .HasColumnName("free_minutes");

                    b.Property<string>("GamerId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gamer_id");

                    b.Property<int>("GamerScore")
                        .HasColumnType("integer")
                        .HasColumnName("gamer_score");

                    // GamingRigId maps to the gaming_pc_id column and is required, so every
                    // session names the shared PC and rig id it ran on. Up dropped the separate
                    // gaming_rig_id column.
                    b.Property<string>("GamingRigId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gaming_pc_id");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<int>("MaximumLengthPaidMinutes")
                        .HasColumnType("integer")
                        .HasColumnName("maximum_length_paid_minutes");

                    b.Property<string>("NetBirdPolicyId")
                        .HasColumnType("text")
                        .HasColumnName("net_bird_policy_id");

                    b.Property<DateTime?>("NextCheck")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_check");

                    b.Property<int>("PaidMinutes")
                        .HasColumnType("integer")
                        .HasColumnName("paid_minutes");

                    b.Property<DateTime?>("PlannedTermination")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("planned_termination");

                    b.Property<int?>("Rating")
                        .HasColumnType("integer")
                        .HasColumnName("rating");

                    b.Property<string>("RatingDescription")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)")
                        .HasColumnName("rating_description");

                    b.Property<DateTime?>("Started")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("started");

                    b.Property<JalnoNia.Web.Domain.Enums.GamingSessionState>("State")
                        .HasColumnType("gaming_session_state")
                        .HasColumnName("state");

                    b.Property<DateTime?>("Terminated")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("terminated");

                    b.Property<JalnoNia.Web.Domain.TerminationReason>("TerminationReason")
                        .HasColumnType("termination_reason")
                        .HasColumnName("termination_reason");

                    b.HasKey("Id")
                        .HasName("pk_gaming_sessions");

                    b.HasIndex("GamerId")
                        .HasDatabaseName("ix_gaming_sessions_gamer_id");

                    b.HasIndex("GamingRigId")
                        .HasDatabaseName("ix_gaming_sessions_gaming_pc_id");

                    // on_sessions_data_change is the trigger that Down disables by name while it
                    // backfills gaming_rig_id.
                    b.ToTable("gaming_sessions", t =>
                        {
                            t.HasTrigger("on_sessions_data_change");
                        });
                });

            // Hosters are linked one-to-one to a gamer through a unique GamerId, and carry their
            // own credit balance and a rig limit.
            modelBuilder.Entity("JalnoNia.Web.Domain.Hoster", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<decimal>("Credit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("numeric")
                        .HasColumnName("credit")
                        .HasDefaultValue(0m);

                    b.Property<string>("GamerId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gamer_id");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    // Defaults to 5 on insert. As with the bonus default above, a MaxRigs value of
                    // 0 on a new entity is omitted by EF Core, so the row gets 5.
                    b.Property<int>("MaxRigs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("max_rigs")
                        .HasDefaultValue(5);

                    b.HasKey("Id")
                        .HasName("pk_hosters");

                    b.HasIndex("GamerId")
                        .IsUnique()
                        .HasDatabaseName("ix_hosters_gamer_id");

                    b.ToTable("hosters", (string)null);
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.Request", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("agent_id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<System.Text.Json.JsonDocument>("Message")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("message");

                    b.Property<Guid>("MessageId")
                        .HasColumnType("uuid")
                        .HasColumnName("message_id");

                    b.Property<System.Text.Json.JsonDocument>("Response")
                        .HasColumnType("jsonb")
                        .HasColumnName("response");

                    b.Property<JalnoNia.Web.Domain.RequestStatus>("State")
                        .HasColumnType("request_status")
                        .HasColumnName("state");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_requests");

                    b.ToTable("requests", (string)null);
                });

            // Smart plugs are keyed by the PC id itself, so each PC has at most one plug, and the
            // relationship below deletes the plug with its PC.
            modelBuilder.Entity("JalnoNia.Web.Domain.SmartPlug", b =>
                {
                    b.Property<string>("GamingPCId")
                        .HasColumnType("text")
                        .HasColumnName("gaming_pc_id");

                    b.Property<DateTime?>("ConfigCheckedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("config_checked_at");

                    // Required text array that defaults to an empty array through SQL, so an
                    // inserted plug with no issues gets an empty list rather than null.
                    b.PrimitiveCollection<List<string>>("ConfigIssues")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text[]")
                        .HasColumnName("config_issues")
                        .HasDefaultValueSql("'{}'::text[]");

                    b.Property<int>("ConsecutiveResets")
                        .HasColumnType("integer")
                        .HasColumnName("consecutive_resets");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<string>("DeviceId")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)")
                        .HasColumnName("device_id");

                    b.Property<string>("Firmware")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)")
                        .HasColumnName("firmware");

                    b.Property<DateTime?>("LastResetAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_reset_at");

                    b.Property<string>("LegacyCloudId")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)")
                        .HasColumnName("legacy_cloud_id");

                    b.Property<string>("Model")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)")
                        .HasColumnName("model");

                    b.Property<string>("MqttPassword")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)")
                        .HasColumnName("mqtt_password");

                    b.Property<JalnoNia.Web.Domain.Enums.SmartPlugState>("State")
                        .HasColumnType("smart_plug_state")
                        .HasColumnName("state");

                    b.Property<DateTime>("StateChangedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("state_changed_at");

                    b.Property<JalnoNia.Web.Domain.Enums.SmartPlugVendor>("Vendor")
                        .HasColumnType("smart_plug_vendor")
                        .HasColumnName("vendor");

                    b.Property<DateTime?>("VerifiedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("verified_at");

                    b.HasKey("GamingPCId")
                        .HasName("pk_smart_plugs");

                    b.ToTable("smart_plugs", t =>
                        {
                            t.HasTrigger("on_smart_plug_hoster_change");

                            t.HasTrigger("on_smart_plug_state_change");
                        });
                });

            // Reset requests for a PC's plug. Each request carries a state, a reason, an attempt
            // count and next and last attempt times, an optional session, and a requester limited
            // to 200 characters.
            modelBuilder.Entity("JalnoNia.Web.Domain.SmartPlugReset", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<int>("Attempts")
                        .HasColumnType("integer")
                        .HasColumnName("attempts");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<string>("Error")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("error");

                    b.Property<string>("GamingPCId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gaming_pc_id");

                    b.Property<string>("GamingSessionId")
                        .HasColumnType("text")
                        .HasColumnName("gaming_session_id");

                    b.Property<DateTime?>("LastAttemptAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_attempt_at");

                    b.Property<DateTime>("NextAttemptAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_attempt_at");

                    b.Property<JalnoNia.Web.Domain.Enums.SmartPlugResetReason>("Reason")
                        .HasColumnType("smart_plug_reset_reason")
                        .HasColumnName("reason");

                    b.Property<string>("RequestedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("requested_by");

                    b.Property<JalnoNia.Web.Domain.Enums.SmartPlugResetState>("State")
                        .HasColumnType("smart_plug_reset_state")
                        .HasColumnName("state");

                    b.HasKey("Id")
                        .HasName("pk_smart_plug_resets");

                    b.HasIndex("Created")
                        .HasDatabaseName("ix_smart_plug_resets_created");

                    // A filtered unique index: among rows in state PENDING, each PC appears at
                    // most once. A second pending reset for PC p1 fails until the first one leaves
                    // PENDING. DONE, FAILED and CANCELLED rows are not limited.
                    b.HasIndex("GamingPCId")
                        .IsUnique()
                        .HasDatabaseName("ix_smart_plug_resets_pending_gaming_pc_id")
                        .HasFilter("state = 'PENDING'");

                    b.HasIndex("GamingSessionId")
                        .HasDatabaseName("ix_smart_plug_resets_gaming_session_id");

                    // Indexes NextAttemptAt only for PENDING rows, so the index holds only resets
                    // that still have attempts due.
                    b.HasIndex("NextAttemptAt")
                        .HasDatabaseName("ix_smart_plug_resets_pending_next_attempt_at")
                        .HasFilter("state = 'PENDING'");

                    // A composite index whose leading column is GamingPCId. It serves lookups by
                    // PC, and by PC plus created time.
                    b.HasIndex("GamingPCId", "Created")
                        .HasDatabaseName("ix_smart_plug_resets_gaming_pc_id_created");

                    b.ToTable("smart_plug_resets", t =>
                        {
                            t.HasTrigger("on_smart_plug_reset_insert");

                            t.HasTrigger("on_smart_plug_reset_state_change");
                        });
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.User", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("email");

                    b.HasKey("Id")
                        .HasName("pk_users");

                    b.ToTable("users", (string)null);
                });

            // From here on, the snapshot adds relationships and navigations to the entities
            // declared above. Restrict blocks deleting a parent that still has children, Cascade
            // deletes the children with it, and SetNull clears the child's reference.
            modelBuilder.Entity("JalnoNia.Web.Domain.CreditTransaction", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Gamer", "Gamer")
                        .WithMany("CreditTransactions")
                        .HasForeignKey("GamerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_credit_transactions_gamers_gamer_id");

                    b.Navigation("Gamer");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.EventLog", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Gamer", "Gamer")
                        .WithMany()
                        .HasForeignKey("GamerId")
                        .HasConstraintName("fk_event_logs_gamers_gamer_id");

                    // Optional reference with no explicit delete behavior. Logs for a PC point at
                    // gaming_p_cs, the only PC reference left after Up.
                    b.HasOne("JalnoNia.Web.Domain.GamingPC", "GamingPC")
                        .WithMany()
                        .HasForeignKey("GamingPCId")
                        .HasConstraintName("fk_event_logs_gaming_p_cs_gaming_pc_id");

                    b.HasOne("JalnoNia.Web.Domain.GamingSession", "GamingSession")
                        .WithMany()
                        .HasForeignKey("GamingSessionId")
                        .HasConstraintName("fk_event_logs_gaming_sessions_gaming_session_id");

                    b.Navigation("Gamer");

                    b.Navigation("GamingPC");

                    b.Navigation("GamingSession");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingPC", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Hoster", "Hoster")
                        .WithMany()
                        .HasForeignKey("HosterId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_gaming_p_cs_hosters_hoster_id");

                    // Agent is an owned type stored in its own agents table and keyed by the PC id
                    // through fk_agents_gaming_p_cs_id, so each PC has at most one agent row. Its
                    // columns carry the same names Up drops from gaming_p_cs, except that online
                    // state appears here as online and online_changed_at.
                    b.OwnsOne("JalnoNia.Web.Domain.Agent", "Agent", b1 =>
                        {
                            b1.Property<string>("Id")
                                .HasColumnType("text")
                                .HasColumnName("id");

                            b1.Property<JalnoNia.Web.Domain.Enums.BusAuthMode>("BusAuthMode")
                                .HasColumnType("bus_auth_mode")
                                .HasColumnName("bus_auth_mode");

                            b1.Property<DateTime?>("BusCertEnrolledAt")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("bus_cert_enrolled_at");

                            b1.Property<DateTime?>("BusCertNotAfter")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("bus_cert_not_after");

                            b1.Property<string>("BusCertThumbprint")
                                .HasColumnType("text")
                                .HasColumnName("bus_cert_thumbprint");

                            b1.Property<string>("EnrollmentToken")
                                .HasColumnType("text")
                                .HasColumnName("enrollment_token");

                            b1.Property<DateTime?>("EnrollmentTokenConsumedAt")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("enrollment_token_consumed_at");

                            b1.Property<DateTime?>("EnrollmentTokenExpiresAt")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("enrollment_token_expires_at");

                            b1.Property<DateTime?>("LastStatusUpdate")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("last_status_update");

                            b1.Property<DateTime?>("LastWazuhRunningReport")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("last_wazuh_running_report");

                            b1.Property<bool>("Online")
                                .HasColumnType("boolean")
                                .HasColumnName("online");

                            b1.Property<DateTime>("OnlineChangedAt")
                                .HasColumnType("timestamp with time zone")
                                .HasColumnName("online_changed_at");

                            b1.Property<System.Text.Json.JsonDocument>("Status")
                                .HasColumnType("jsonb")
                                .HasColumnName("status");

                            b1.Property<bool>("WazuhRunning")
                                .HasColumnType("boolean")
                                .HasColumnName("wazuh_running");

                            b1.HasKey("Id")
                                .HasName("pk_agents");

                            b1.ToTable("agents", t =>
                                {
                                    t.HasTrigger("on_agent_data_change");
                                });

                            b1.WithOwner()
                                .HasForeignKey("Id")
                                .HasConstraintName("fk_agents_gaming_p_cs_id");
                        });

                    // A required owned navigation: EF Core treats a GamingPC as always having its
                    // Agent.
                    b.Navigation("Agent")
                        .IsRequired();

                    b.Navigation("Hoster");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRig", b =>
                {
                    // A one-to-one by shared primary key. GamingRig.Id is both its key and its
                    // reference to GamingPC, and the delete cascades. GamingPC's GamingRig
                    // navigation is marked required further down.
                    b.HasOne("JalnoNia.Web.Domain.GamingPC", "GamingPC")
                        .WithOne("GamingRig")
                        .HasForeignKey("JalnoNia.Web.Domain.GamingRig", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_p_cs_gaming_p_cs_id");

                    b.Navigation("GamingPC");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRigGame", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Game", "Game")
                        .WithMany("GamingRigGames")
                        .HasForeignKey("GameId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_pc_games_games_game_id");

                    // Each link row belongs to one rig and is deleted with it. The constraint name
                    // shows that the reference is now to gaming_p_cs through gaming_pc_id.
                    b.HasOne("JalnoNia.Web.Domain.GamingRig", "GamingRig")
                        .WithMany("GamingRigGames")
                        .HasForeignKey("GamingRigId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_pc_games_gaming_p_cs_gaming_pc_id");

                    b.Navigation("Game");

                    b.Navigation("GamingRig");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingSession", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Gamer", "Gamer")
                        .WithMany("GamingSessions")
                        .HasForeignKey("GamerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_sessions_gamers_gamer_id");

                    // Restrict means a PC row that still has sessions cannot be deleted. The
                    // constraint name shows that the reference now targets gaming_p_cs.
                    b.HasOne("JalnoNia.Web.Domain.GamingRig", "GamingRig")
                        .WithMany()
                        .HasForeignKey("GamingRigId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_sessions_gaming_p_cs_gaming_pc_id");

                    b.Navigation("Gamer");

                    b.Navigation("GamingRig");
                });

            // One gamer can back at most one hoster, and Restrict keeps a gamer from being deleted
            // while the hoster exists.
            modelBuilder.Entity("JalnoNia.Web.Domain.Hoster", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Gamer", "Gamer")
                        .WithOne()
                        .HasForeignKey("JalnoNia.Web.Domain.Hoster", "GamerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_hosters_gamers_gamer_id");

                    b.Navigation("Gamer");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.SmartPlug", b =>
                {
                    // One-to-one keyed by the PC id, and the plug row is deleted with its PC.
                    b.HasOne("JalnoNia.Web.Domain.GamingPC", "GamingPC")
                        .WithOne("SmartPlug")
                        .HasForeignKey("JalnoNia.Web.Domain.SmartPlug", "GamingPCId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_smart_plugs_gaming_p_cs_gaming_pc_id");

                    b.Navigation("GamingPC");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.SmartPlugReset", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.GamingPC", "GamingPC")
                        .WithMany()
                        .HasForeignKey("GamingPCId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_smart_plug_resets_gaming_p_cs_gaming_pc_id");

                    // SetNull: deleting a session clears GamingSessionId on its reset rows instead
                    // of deleting them. Resets are still removed when their PC is deleted.
                    b.HasOne("JalnoNia.Web.Domain.GamingSession", "GamingSession")
                        .WithMany()
                        .HasForeignKey("GamingSessionId")
                        .OnDelete(DeleteBehavior.SetNull)
                        .HasConstraintName("fk_smart_plug_resets_gaming_sessions_gaming_session_id");

                    b.Navigation("GamingPC");

                    b.Navigation("GamingSession");
                });

            // These collection navigations complete, from the principal side, the relationships
            // declared above.
            modelBuilder.Entity("JalnoNia.Web.Domain.Game", b =>
                {
                    b.Navigation("GamingRigGames");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.Gamer", b =>
                {
                    b.Navigation("CreditTransactions");

                    b.Navigation("GamingSessions");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingPC", b =>
                {
                    // Required dependent in table splitting. EF Core treats the rig half as always
                    // present on each gaming_p_cs row, even when all of its columns are null,
                    // rather than as an optional part.
                    b.Navigation("GamingRig")
                        .IsRequired();

                    b.Navigation("SmartPlug");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRig", b =>
                {
                    b.Navigation("GamingRigGames");
                });
#pragma warning restore 612, 618
        }
    }
}
