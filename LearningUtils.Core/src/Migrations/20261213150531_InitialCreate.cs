/*
 * Creates the database schema for notebooks and everything they own, and removes it again. Up
 * creates Notebooks first, then Files and Sessions that point at a notebook, NotebookChunk that
 * points at a file, and Artifacts and Messages that point at a session, so each foreign key's
 * principal table already exists when it is declared. Deletes cascade downward: a notebook takes
 * its files, their chunks, its sessions, the messages in those sessions, and its artifacts.
 * Removing a session keeps its artifacts but clears their session link. Down drops the same tables
 * in reverse dependency order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LearningUtils.Core.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Root table with no foreign key; Icon and AccentColorIndex may be NULL, so a notebook
            // needs neither.
            migrationBuilder.CreateTable(
                name: "Notebooks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Icon = table.Column<string>(type: "TEXT", nullable: true),
                    AccentColorIndex = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notebooks", x => x.Id);
                });

            // One row per source added to a notebook; ExtractedText and TableOfContents are NOT
            // NULL, so every file row carries both, though an empty string satisfies the
            // constraint.
            migrationBuilder.CreateTable(
                name: "Files",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotebookId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OriginalName = table.Column<string>(type: "TEXT", nullable: false),
                    ExtractedText = table.Column<string>(type: "TEXT", nullable: false),
                    AddedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    TableOfContents = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Files", x => x.Id);
                    // Cascade: deleting a notebook deletes its files, and through
                    // FK_NotebookChunk_Files_NotebookFileId their chunks as well.
                    table.ForeignKey(
                        name: "FK_Files_Notebooks_NotebookId",
                        column: x => x.NotebookId,
                        principalTable: "Notebooks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Chat threads of a notebook; NotebookId is NOT NULL, so every session belongs to
            // exactly one notebook.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotebookId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                    // Cascade: a deleted notebook takes its sessions, and through
                    // FK_Messages_Sessions_SessionId the messages in them.
                    table.ForeignKey(
                        name: "FK_Sessions_Notebooks_NotebookId",
                        column: x => x.NotebookId,
                        principalTable: "Notebooks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Retrieval chunks of one file, ordered by Position, which TextChunker numbers from 0
            // within a file. A chunk row may exist without an Embedding, and SectionKey is NULL
            // for text above the first heading.
            migrationBuilder.CreateTable(
                name: "NotebookChunk",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotebookFileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    Embedding = table.Column<byte[]>(type: "BLOB", nullable: true),
                    SectionKey = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotebookChunk", x => x.Id);
                    // Cascade: removing a file removes its chunks.
                    table.ForeignKey(
                        name: "FK_NotebookChunk_Files_NotebookFileId",
                        column: x => x.NotebookFileId,
                        principalTable: "Files",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Attempts and BestScorePct are NOT NULL, so artifacts that are never scored still
            // store both; the Artifact model starts them at 0.
            migrationBuilder.CreateTable(
                name: "Artifacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotebookId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    BestScorePct = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Artifacts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Artifacts_Notebooks_NotebookId",
                        column: x => x.NotebookId,
                        principalTable: "Notebooks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull rather than Cascade: deleting a session keeps its artifacts, still
                    // reachable through NotebookId, and only empties SessionId, which is why that
                    // column is nullable.
                    table.ForeignKey(
                        name: "FK_Artifacts_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Both owner keys are nullable and only SessionId gets a foreign key; NotebookId is a
            // plain indexed column, so deleting a notebook leaves messages tied to it by that
            // column alone. SourcesJson and PlanJson hold the JSON that ChatMessage writes through
            // SetSources and SetPlan.
            migrationBuilder.CreateTable(
                name: "Messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    NotebookId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    SourcesJson = table.Column<string>(type: "TEXT", nullable: true),
                    PlanJson = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Messages", x => x.Id);
                    // Cascade: a deleted session deletes its messages; messages with a NULL
                    // SessionId are not affected.
                    table.ForeignKey(
                        name: "FK_Messages_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every foreign-key column gets an index, so the database can find a parent's rows,
            // such as a notebook's artifacts, and apply the cascades and set-null updates without
            // scanning whole tables.
            migrationBuilder.CreateIndex(
                name: "IX_Artifacts_NotebookId",
                table: "Artifacts",
                column: "NotebookId");

            migrationBuilder.CreateIndex(
                name: "IX_Artifacts_SessionId",
                table: "Artifacts",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_Files_NotebookId",
                table: "Files",
                column: "NotebookId");

            // The only index on a column with no foreign key, for finding messages kept by
            // notebook rather than by session.
            migrationBuilder.CreateIndex(
                name: "IX_Messages_NotebookId",
                table: "Messages",
                column: "NotebookId");

            migrationBuilder.CreateIndex(
                name: "IX_Messages_SessionId",
                table: "Messages",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_NotebookChunk_NotebookFileId",
                table: "NotebookChunk",
                column: "NotebookFileId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_NotebookId",
                table: "Sessions",
                column: "NotebookId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Children go before parents: Artifacts and Messages reference Sessions, NotebookChunk
            // references Files, and Files and Sessions reference Notebooks, so no table is dropped
            // while another still points at it.
            migrationBuilder.DropTable(
                name: "Artifacts");

            migrationBuilder.DropTable(
                name: "Messages");

            migrationBuilder.DropTable(
                name: "NotebookChunk");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "Files");

            migrationBuilder.DropTable(
                name: "Notebooks");
        }
    }
}
