/*
 * Adds nullable status columns (a jsonb status and its update time) to gaming_p_cs and
 * ban-tracking columns to gamers, and Down drops the same six columns again. Reverting loses
 * whatever data those columns hold.
 */
using System;
using System.Text.Json;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace JalnoNia.Web.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AgentStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value and keep null until the application writes
            // one.
            migrationBuilder.AddColumn<DateTime>(
                name: "last_status_update",
                table: "gaming_p_cs",
                type: "timestamp with time zone",
                nullable: true);

            // The jsonb column maps to a JsonDocument property. Being nullable, it leaves rows
            // without a reported status as null.
            migrationBuilder.AddColumn<JsonDocument>(
                name: "status",
                table: "gaming_p_cs",
                type: "jsonb",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ban_reason",
                table: "gamers",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "banned_at",
                table: "gamers",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "banned_by",
                table: "gamers",
                type: "text",
                nullable: true);

            // This column is NOT NULL, so the default of false fills every existing gamer row;
            // without a default, adding it to a non-empty table would fail.
            migrationBuilder.AddColumn<bool>(
                name: "is_banned",
                table: "gamers",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "last_status_update",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "status",
                table: "gaming_p_cs");

            migrationBuilder.DropColumn(
                name: "ban_reason",
                table: "gamers");

            migrationBuilder.DropColumn(
                name: "banned_at",
                table: "gamers");

            migrationBuilder.DropColumn(
                name: "banned_by",
                table: "gamers");

            // Dropping this column discards every gamer's ban flag. Reapplying Up restores the
            // column with every value false.
            migrationBuilder.DropColumn(
                name: "is_banned",
                table: "gamers");
        }
    }
}
