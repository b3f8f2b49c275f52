/*
 * Adds a lookup table of tajweed error kinds and a join table that links each hifz session to the
 * error kinds recorded against it, then seeds ten error kinds. Up creates the lookup table before
 * the join table because the join table's foreign key points at it, and Down drops them in the
 * reverse order for the same reason. Deleting either a session or an error kind removes the
 * matching join rows through cascade.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Madrasati.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddTajweedErrors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id has no value generation here, so every insert must supply its own key; the seed
            // rows below use 1 to 10.
            migrationBuilder.CreateTable(
                name: "TajweedErrorTypes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    NameArabic = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NameEnglish = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NameFrench = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Later seed rows and join rows rely on this key being in place before
                    // anything references it.
                    table.PrimaryKey("PK_TajweedErrorTypes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "HifzSessionTajweedErrors",
                columns: table => new
                {
                    HifzSessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    TajweedErrorTypeId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a given error kind appear at most once per session,
                    // so recording the same kind twice for one session fails on insert.
                    table.PrimaryKey("PK_HifzSessionTajweedErrors", x => new { x.HifzSessionId, x.TajweedErrorTypeId });
                    // The HifzSessions table must already exist when this runs, since this
                    // constraint references its Id column.
                    table.ForeignKey(
                        name: "FK_HifzSessionTajweedErrors_HifzSessions_HifzSessionId",
                        column: x => x.HifzSessionId,
                        principalTable: "HifzSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_HifzSessionTajweedErrors_TajweedErrorTypes_TajweedErrorTypeId",
                        column: x => x.TajweedErrorTypeId,
                        principalTable: "TajweedErrorTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Runs before the unique index on Code is created, so the ten seeded codes must
            // already be distinct or the index creation fails.
            migrationBuilder.InsertData(
                table: "TajweedErrorTypes",
                columns: new[] { "Id", "Code", "IsActive", "NameArabic", "NameEnglish", "NameFrench" },
                values: new object[,]
                {
                    { 1, "Madd", true, "المد", "Madd", "Madd" },
                    { 2, "Ghunnah", true, "الغنة", "Ghunnah", "Ghunnah" },
                    { 3, "Qalqalah", true, "القلقلة", "Qalqalah", "Qalqalah" },
                    { 4, "Idgham", true, "الإدغام", "Idgham", "Idgham" },
                    { 5, "Ikhfa", true, "الإخفاء", "Ikhfa", "Ikhfa" },
                    { 6, "Iqlab", true, "الإقلاب", "Iqlab", "Iqlab" },
                    { 7, "Izhar", true, "الإظهار", "Izhar", "Izhar" },
                    { 8, "Makharij", true, "المخارج", "Articulation points", "Points d'articulation" },
                    { 9, "Sifat", true, "الصفات", "Letter characteristics", "Caractéristiques des lettres" },
                    { 10, "WaqfIbtida", true, "الوقف والابتداء", "Stopping and starting", "Arrêt et reprise" }
                });

            // The composite key leads with HifzSessionId, so this separate index serves lookups
            // and cascade deletes by error type.
            migrationBuilder.CreateIndex(
                name: "IX_HifzSessionTajweedErrors_TajweedErrorTypeId",
                table: "HifzSessionTajweedErrors",
                column: "TajweedErrorTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_TajweedErrorTypes_Code",
                table: "TajweedErrorTypes",
                column: "Code",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because its foreign key references TajweedErrorTypes.
            migrationBuilder.DropTable(
                name: "HifzSessionTajweedErrors");

            migrationBuilder.DropTable(
                name: "TajweedErrorTypes");
        }
    }
}
