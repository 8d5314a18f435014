using System;
using System.Text.Json;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace JalnoNia.Web.Infrastructure.Migrations
{
    [DbContext(typeof(TorrariaWebDbContext))]
    [Migration("20251204153114_GamingRigGames")]
    partial class GamingRigGames
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.13")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "credit_transaction_type", new[] { "CREDIT_PURCHASE", "MANUAL_CHANGE" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "currency", new[] { "USD" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_pc_state", new[] { "ACTIVE", "DELETED", "WAITING_FOR_MAINTENANCE_START", "IN_MAINTENANCE", "MAINTENANCE_FAILED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_rig_state", new[] { "INACTIVE", "AVAILABLE", "GAMING_SESSION", "STOPPING_SESSION", "RESETTING", "ERROR", "RESETTING_VM", "VM_RESET_FAILED", "CREATING_VM", "VM_CREATE_FAILED", "DELETING_VM", "VM_DELETE_FAILED", "DELETED", "VM_UKNOWN_STATE", "WAITING_FOR_MAINTENANCE_START" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "gaming_session_state", new[] { "PARSEC_LOGIN_PENDING", "PARSEC_LOGIN_CONFIRMATION_PENDING", "ACTIVE", "TERMINATED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "request_status", new[] { "CREATED", "PENDING", "PROCESSING", "COMPLETED", "FAILED", "TIMEOUT", "CANCELED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "status", new[] { "ACTIVE", "DELETED" });
            NpgsqlModelBuilderExtensions.HasPostgresEnum(modelBuilder, "termination_reason", new[] { "LIMIT_SET_BY_GAMER", "NOT_ENOUGH_CREDIT", "TERMINATED_BY_USER", "INACTIVITY", "MAX_SESSION_LENGTH", "SESSION_CANCELLED_NO_LOGIN" });
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("JalnoNia.Web.Domain.Agent", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<string>("UserEmail")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("user_email");

                    b.HasKey("Id")
                        .HasName("pk_agents");

                    b.ToTable("agents", (string)null);
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.CreditOffer", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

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

                    b.HasIndex("CreditAmount")
                        .IsUnique()
                        .HasDatabaseName("ix_credit_offers_credit_amount");

                    b.ToTable("credit_offers", (string)null);
                });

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

                    b.Property<Currency?>("Currency")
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

                    b.Property<CreditTransactionType>("Type")
                        .HasColumnType("credit_transaction_type")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_credit_transactions");

                    b.HasIndex("GamerId")
                        .HasDatabaseName("ix_credit_transactions_gamer_id");

                    b.HasIndex("PaymentUniqueId")
                        .IsUnique()
                        .HasDatabaseName("ix_credit_transactions_payment_unique_id");

                    b.ToTable("credit_transactions", (string)null);
                });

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

                    b.Property<string>("GamingRigId")
                        .HasColumnType("text")
                        .HasColumnName("gaming_rig_id");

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

                    b.HasKey("Id")
                        .HasName("pk_event_logs");

                    b.HasIndex("GamerId")
                        .HasDatabaseName("ix_event_logs_gamer_id");

                    b.HasIndex("GamingPCId")
                        .HasDatabaseName("ix_event_logs_gaming_pc_id");

                    b.HasIndex("GamingRigId")
                        .HasDatabaseName("ix_event_logs_gaming_rig_id");

                    b.HasIndex("GamingSessionId")
                        .HasDatabaseName("ix_event_logs_gaming_session_id");

                    b.ToTable("event_logs", (string)null);
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.Game", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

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

                    b.HasKey("Id")
                        .HasName("pk_games");

                    b.ToTable("games", (string)null);
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.Gamer", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<decimal>("Credit")
                        .HasColumnType("numeric")
                        .HasColumnName("credit");

                    b.Property<Currency>("Currency")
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

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<string>("Nickname")
                        .HasColumnType("text")
                        .HasColumnName("nickname");

                    b.HasKey("Id")
                        .HasName("pk_gamers");

                    b.HasIndex("Email")
                        .IsUnique()
                        .HasDatabaseName("ix_gamers_email");

                    b.ToTable("gamers", (string)null);
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingPC", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<bool>("AgentOnline")
                        .HasColumnType("boolean")
                        .HasColumnName("agent_online");

                    b.Property<string>("AgentToken")
                        .HasColumnType("text")
                        .HasColumnName("agent_token");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<string>("InternalName")
                        .HasColumnType("text")
                        .HasColumnName("internal_name");

                    b.Property<string>("InternalNote")
                        .HasColumnType("text")
                        .HasColumnName("internal_note");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<string>("State")
                        .HasColumnType("gaming_pc_state")
                        .HasColumnName("state");

                    b.HasKey("Id")
                        .HasName("pk_gaming_p_cs");

                    b.HasIndex("Code")
                        .IsUnique()
                        .HasDatabaseName("ix_gaming_p_cs_code");

                    b.ToTable("gaming_p_cs", (string)null, t =>
                        {
                            t.HasTrigger("on_pc_data_change");
                        });
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRig", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text")
                        .HasColumnName("id");

                    b.Property<int?>("ALLAVIABenchmarkScore")
                        .HasColumnType("integer")
                        .HasColumnName("allavia_benchmark_score");

                    b.Property<int?>("CpuCores")
                        .HasColumnType("integer")
                        .HasColumnName("cpu_cores");

                    b.Property<string>("CpuType")
                        .HasColumnType("text")
                        .HasColumnName("cpu_type");

                    b.Property<DateTime>("Created")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created");

                    b.Property<int?>("CreditPricePerHour")
                        .HasColumnType("integer")
                        .HasColumnName("credit_price_per_hour");

                    b.Property<string>("GamingPCId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gaming_pc_id");

                    b.Property<string>("GpuInstanceId")
                        .HasColumnType("text")
                        .HasColumnName("gpu_instance_id");

                    b.Property<string>("GpuLocationPath")
                        .HasColumnType("text")
                        .HasColumnName("gpu_location_path");

                    b.Property<string>("GpuType")
                        .HasColumnType("text")
                        .HasColumnName("gpu_type");

                    b.Property<string>("InternalName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("internal_name");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<int?>("MemoryGB")
                        .HasColumnType("integer")
                        .HasColumnName("memory_gb");

                    b.Property<string>("PrivateIp")
                        .HasColumnType("text")
                        .HasColumnName("private_ip");

                    b.Property<DateTime?>("RigRunningConfirmedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rig_running_confirmed_at");

                    b.Property<DateTime?>("RigStartedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rig_started_at");

                    b.Property<DateTime?>("RigStateChangedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rig_state_changed_at");

                    b.Property<DateTime?>("RunningVMConfirmedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("running_vm_confirmed_at");

                    b.Property<int>("Seq")
                        .HasColumnType("integer")
                        .HasColumnName("seq");

                    b.Property<string>("State")
                        .HasColumnType("gaming_rig_state")
                        .HasColumnName("state");

                    b.Property<string>("VmName")
                        .HasColumnType("text")
                        .HasColumnName("vm_name");

                    b.Property<string>("VmPassword")
                        .HasColumnType("text")
                        .HasColumnName("vm_password");

                    b.Property<string>("VncPassword")
                        .HasColumnType("text")
                        .HasColumnName("vnc_password");

                    b.Property<int>("VncPort")
                        .HasColumnType("integer")
                        .HasColumnName("vnc_port");

                    b.HasKey("Id")
                        .HasName("pk_gaming_rigs");

                    b.HasIndex("GamingPCId")
                        .HasDatabaseName("ix_gaming_rigs_gaming_pc_id");

                    b.ToTable("gaming_rigs", (string)null, t =>
                        {
                            t.HasTrigger("on_rig_data_change");
                        });
                });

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

                    b.Property<string>("GamingRigId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gaming_rig_id");

                    b.HasKey("Id")
                        .HasName("pk_gaming_rig_game");

                    b.HasIndex("GameId")
                        .HasDatabaseName("ix_gaming_rig_game_game_id");

                    b.HasIndex("GamingRigId")
                        .HasDatabaseName("ix_gaming_rig_game_gaming_rig_id");

                    b.ToTable("gaming_rig_game", (string)null);
                });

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

                    b.Property<string>("GamingRigId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("gaming_rig_id");

                    b.Property<DateTime>("LastUpdate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_update");

                    b.Property<int>("MaximumLengthPaidMinutes")
                        .HasColumnType("integer")
                        .HasColumnName("maximum_length_paid_minutes");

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
                        .HasColumnType("text")
                        .HasColumnName("rating_description");

                    b.Property<DateTime?>("Started")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("started");

                    b.Property<GamingSessionState>("State")
                        .HasColumnType("gaming_session_state")
                        .HasColumnName("state");

                    b.Property<DateTime?>("Terminated")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("terminated");

                    b.Property<TerminationReason>("TerminationReason")
                        .HasColumnType("termination_reason")
                        .HasColumnName("termination_reason");

                    b.HasKey("Id")
                        .HasName("pk_gaming_sessions");

                    b.HasIndex("GamerId")
                        .HasDatabaseName("ix_gaming_sessions_gamer_id");

                    b.HasIndex("GamingRigId")
                        .HasDatabaseName("ix_gaming_sessions_gaming_rig_id");

                    b.ToTable("gaming_sessions", (string)null, t =>
                        {
                            t.HasTrigger("on_sessions_data_change");
                        });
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

                    b.Property<JsonDocument>("Message")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("message");

                    b.Property<Guid>("MessageId")
                        .HasColumnType("uuid")
                        .HasColumnName("message_id");

                    b.Property<JsonDocument>("Response")
                        .HasColumnType("jsonb")
                        .HasColumnName("response");

                    b.Property<RequestStatus>("State")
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

                    b.HasOne("JalnoNia.Web.Domain.GamingPC", "GamingPC")
                        .WithMany()
                        .HasForeignKey("GamingPCId")
                        .HasConstraintName("fk_event_logs_gaming_p_cs_gaming_pc_id");

                    b.HasOne("JalnoNia.Web.Domain.GamingRig", "GamingRig")
                        .WithMany()
                        .HasForeignKey("GamingRigId")
                        .HasConstraintName("fk_event_logs_gaming_rigs_gaming_rig_id");

                    b.HasOne("JalnoNia.Web.Domain.GamingSession", "GamingSession")
                        .WithMany()
                        .HasForeignKey("GamingSessionId")
                        .HasConstraintName("fk_event_logs_gaming_sessions_gaming_session_id");

                    b.Navigation("Gamer");

                    b.Navigation("GamingPC");

                    b.Navigation("GamingRig");

                    b.Navigation("GamingSession");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRig", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.GamingPC", "GamingPC")
                        .WithMany()
                        .HasForeignKey("GamingPCId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_rigs_gaming_p_cs_gaming_pc_id");

                    b.Navigation("GamingPC");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRigGame", b =>
                {
                    b.HasOne("JalnoNia.Web.Domain.Game", "Game")
                        .WithMany("GamingRigGames")
                        .HasForeignKey("GameId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_rig_game_games_game_id");

                    b.HasOne("JalnoNia.Web.Domain.GamingRig", "GamingRig")
                        .WithMany("GamingRigGames")
                        .HasForeignKey("GamingRigId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_rig_game_gaming_rigs_gaming_rig_id");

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

                    b.HasOne("JalnoNia.Web.Domain.GamingRig", "GamingRig")
                        .WithMany()
                        .HasForeignKey("GamingRigId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_gaming_sessions_gaming_rigs_gaming_rig_id");

                    b.Navigation("Gamer");

                    b.Navigation("GamingRig");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.Game", b =>
                {
                    b.Navigation("GamingRigGames");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.Gamer", b =>
                {
                    b.Navigation("CreditTransactions");

                    b.Navigation("GamingSessions");
                });

            modelBuilder.Entity("JalnoNia.Web.Domain.GamingRig", b =>
                {
                    b.Navigation("GamingRigGames");
                });
#pragma warning restore 612, 618
        }
    }
}
