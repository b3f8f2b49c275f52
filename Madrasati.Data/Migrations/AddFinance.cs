/*
 * Up first extends Users and AppSettings, then creates the finance tables so that each foreign
 * key's target already exists: FeeStructures, Payments, StudentCharges, and finally
 * PaymentAllocations, which references both Payments and StudentCharges. Indexes come after the
 * tables, and the Users-to-Teachers foreign key is added last. Down reverses the work, removing
 * the key first, then the tables, indexes and columns. Money amounts are decimals held in TEXT
 * columns, while currency, method, frequency and purpose are stored as INTEGER values.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Madrasati.Data.Migrations
{
    /// <summary>
    /// The finance tables, the school's contact settings, the teacher link of user accounts and
    /// the student list indexes. It runs before AddOperationalPerformanceIndexes, whose Payments
    /// indexes need the table and which skips the student indexes made here.
    /// </summary>
    public partial class AddFinance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing user rows take the new column without a value; its foreign key
            // to Teachers is created separately at the end of Up.
            migrationBuilder.AddColumn<int>(
                name: "TeacherId",
                table: "Users",
                type: "INTEGER",
                nullable: true);

            // Each settings column is NOT NULL with an empty default, so rows already in
            // AppSettings get that default instead of failing the constraint.
            migrationBuilder.AddColumn<string>(
                name: "AcademicYearLabel",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "BackupFolder",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "DefaultCity",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "DefaultCountry",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "PrincipalName",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "SchoolAddress",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "SchoolEmail",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "SchoolPhone",
                table: "AppSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // FeeStructures is created first because both Payments and StudentCharges reference
            // it. Its Amount is given no precision or scale, unlike the Amount in StudentCharges.
            migrationBuilder.CreateTable(
                name: "FeeStructures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Level = table.Column<string>(type: "TEXT", nullable: false),
                    SchoolClassId = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<int>(type: "INTEGER", nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    Purpose = table.Column<int>(type: "INTEGER", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AcademicYear = table.Column<string>(type: "TEXT", nullable: false),
                    IsClassDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Ids use SQLite AUTOINCREMENT, so an id left free by a deleted row is never
                    // handed out again.
                    table.PrimaryKey("PK_FeeStructures", x => x.Id);
                    // No onDelete is given, so the constraint uses NO ACTION: the database rejects
                    // deleting a class that fee structures still reference.
                    table.ForeignKey(
                        name: "FK_FeeStructures_Classes_SchoolClassId",
                        column: x => x.SchoolClassId,
                        principalTable: "Classes",
                        principalColumn: "Id");
                });

            // SubscriptionMonth and SubscriptionYear are nullable, so a payment can carry no
            // subscription period. CustomPurpose is the only nullable text column in this table.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    FeeStructureId = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<int>(type: "INTEGER", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    Purpose = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomPurpose = table.Column<string>(type: "TEXT", nullable: true),
                    PaidAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SubscriptionMonth = table.Column<int>(type: "INTEGER", nullable: true),
                    SubscriptionYear = table.Column<int>(type: "INTEGER", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                    // This link also uses NO ACTION, so a fee structure cannot be deleted while
                    // payments reference it. A null FeeStructureId leaves a payment tied to no
                    // structure.
                    table.ForeignKey(
                        name: "FK_Payments_FeeStructures_FeeStructureId",
                        column: x => x.FeeStructureId,
                        principalTable: "FeeStructures",
                        principalColumn: "Id");
                    // Deleting a student cascades to that student's payments, and from there to
                    // their allocations.
                    table.ForeignKey(
                        name: "FK_Payments_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This is the only finance table that sets lengths, precision and scale. Amount is
            // declared with precision 12 and scale 2, which allows values up to 9,999,999,999.99.
            migrationBuilder.CreateTable(
                name: "StudentCharges",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    SchoolClassId = table.Column<int>(type: "INTEGER", nullable: true),
                    FeeStructureId = table.Column<int>(type: "INTEGER", nullable: true),
                    AcademicYear = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    PeriodKey = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 12, scale: 2, nullable: false),
                    Currency = table.Column<int>(type: "INTEGER", nullable: false),
                    Purpose = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                    IsVoided = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentCharges", x => x.Id);
                    // Deleting a class keeps the charge and sets its SchoolClassId to null.
                    table.ForeignKey(
                        name: "FK_StudentCharges_Classes_SchoolClassId",
                        column: x => x.SchoolClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict makes the database refuse to delete a fee structure while any
                    // charge still points at it.
                    table.ForeignKey(
                        name: "FK_StudentCharges_FeeStructures_FeeStructureId",
                        column: x => x.FeeStructureId,
                        principalTable: "FeeStructures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A student's charges are deleted with the student, and allocations against
                    // those charges follow through their own cascade.
                    table.ForeignKey(
                        name: "FK_StudentCharges_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because each row links one payment to one charge, so both parent tables
            // must exist first. Each row carries its own Amount, and nothing in this schema ties
            // the sum of a payment's rows to that payment's Amount. The indexes on PaymentId and
            // StudentChargeId are not unique, so the same pair may appear more than once.
            migrationBuilder.CreateTable(
                name: "PaymentAllocations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PaymentId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentChargeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentAllocations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PaymentAllocations_Payments_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "Payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Charges cascade as well, so removing a charge removes its allocations. A
                    // student deletion therefore reaches allocations by two paths: through
                    // payments and through charges.
                    table.ForeignKey(
                        name: "FK_PaymentAllocations_StudentCharges_StudentChargeId",
                        column: x => x.StudentChargeId,
                        principalTable: "StudentCharges",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index on the new TeacherId column is created before the foreign key that uses
            // it, which is added at the end of Up.
            migrationBuilder.CreateIndex(
                name: "IX_Users_TeacherId",
                table: "Users",
                column: "TeacherId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_CreatedAt",
                table: "Students",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_Students_EnrollmentDate",
                table: "Students",
                column: "EnrollmentDate");

            migrationBuilder.CreateIndex(
                name: "IX_Students_IsActive",
                table: "Students",
                column: "IsActive");

            // Because IsActive leads, a query for active students ordered by last name and then
            // first name can read the rows from this index already in order.
            migrationBuilder.CreateIndex(
                name: "IX_Students_IsActive_LastName_FirstName",
                table: "Students",
                columns: new[] { "IsActive", "LastName", "FirstName" });

            // This index and the single-column indexes below cover each foreign-key column, so
            // lookups by parent, and the checks run when a parent is deleted, do not scan the
            // child table.
            migrationBuilder.CreateIndex(
                name: "IX_FeeStructures_SchoolClassId",
                table: "FeeStructures",
                column: "SchoolClassId");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_PaymentId",
                table: "PaymentAllocations",
                column: "PaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_StudentChargeId",
                table: "PaymentAllocations",
                column: "StudentChargeId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_FeeStructureId",
                table: "Payments",
                column: "FeeStructureId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_StudentId",
                table: "Payments",
                column: "StudentId");

            // The index leads with DueDate, so range queries on due date can use it; a filter on
            // IsVoided alone cannot.
            migrationBuilder.CreateIndex(
                name: "IX_StudentCharges_DueDate_IsVoided",
                table: "StudentCharges",
                columns: new[] { "DueDate", "IsVoided" });

            // In the unique index below, FeeStructureId comes only after StudentId. This separate
            // index therefore serves lookups by structure alone, including the Restrict check when
            // a structure is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_StudentCharges_FeeStructureId",
                table: "StudentCharges",
                column: "FeeStructureId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentCharges_SchoolClassId",
                table: "StudentCharges",
                column: "SchoolClassId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentCharges_StudentId_DueDate",
                table: "StudentCharges",
                columns: new[] { "StudentId", "DueDate" });

            // One student cannot be charged twice under the same structure and period; a second
            // row with the same three values is rejected. SQLite treats NULLs as distinct in
            // unique indexes, so charges with no FeeStructureId are not limited by this index.
            migrationBuilder.CreateIndex(
                name: "IX_StudentCharges_StudentId_FeeStructureId_PeriodKey",
                table: "StudentCharges",
                columns: new[] { "StudentId", "FeeStructureId", "PeriodKey" },
                unique: true);

            // Deleting a teacher clears TeacherId on linked users; the user accounts themselves
            // are kept.
            migrationBuilder.AddForeignKey(
                name: "FK_Users_Teachers_TeacherId",
                table: "Users",
                column: "TeacherId",
                principalTable: "Teachers",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Users_Teachers_TeacherId",
                table: "Users");

            // Tables are dropped in reverse dependency order, so no remaining table still
            // references one being dropped.
            migrationBuilder.DropTable(
                name: "PaymentAllocations");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "StudentCharges");

            migrationBuilder.DropTable(
                name: "FeeStructures");

            // Indexes are removed before the columns because SQLite cannot drop a column that an
            // index still uses.
            migrationBuilder.DropIndex(
                name: "IX_Users_TeacherId",
                table: "Users");

            migrationBuilder.DropIndex(
                name: "IX_Students_CreatedAt",
                table: "Students");

            migrationBuilder.DropIndex(
                name: "IX_Students_EnrollmentDate",
                table: "Students");

            migrationBuilder.DropIndex(
                name: "IX_Students_IsActive",
                table: "Students");

            migrationBuilder.DropIndex(
                name: "IX_Students_IsActive_LastName_FirstName",
                table: "Students");

            // Running Up again brings this column back with a null value for every user.
            migrationBuilder.DropColumn(
                name: "TeacherId",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "AcademicYearLabel",
                table: "AppSettings");

            migrationBuilder.DropColumn(
                name: "BackupFolder",
                table: "AppSettings");

            migrationBuilder.DropColumn(
                name: "DefaultCity",
                table: "AppSettings");

            migrationBuilder.DropColumn(
                name: "DefaultCountry",
                table: "AppSettings");

            migrationBuilder.DropColumn(
                name: "PrincipalName",
                table: "AppSettings");

            migrationBuilder.DropColumn(
                name: "SchoolAddress",
                table: "AppSettings");

            migrationBuilder.DropColumn(
                name: "SchoolEmail",
                table: "AppSettings");

            // Down changes nothing on Students except the four indexes it added.
            migrationBuilder.DropColumn(
                name: "SchoolPhone",
                table: "AppSettings");
        }
    }
}
