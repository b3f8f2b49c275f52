/*
 * Builds the SQLite schema for the school database through Entity Framework Core. Up creates
 * eleven tables, seeds the Surahs table, then adds indexes, and Down drops the same eleven tables.
 * Up creates the tables that others point to (AppSettings, Students, Surahs, Teachers, Users)
 * before the tables that hold foreign keys to them. Surahs is seeded before any Ayahs row could
 * need a surah number to reference. Deletes fan out through the keys: removing a student, class or
 * surah cascades to its dependent rows, while removing a teacher only nulls the references. Down
 * drops each referencing table before the table it references.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Madrasati.Data.Migrations
{
    /// <summary>
    /// The school's core tables and the surah list, as they stood before the tajweed errors.
    /// </summary>
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AppSettings has no foreign keys and no table references it. As in every table here,
            // DateTime columns are stored as SQLite TEXT and bool columns as INTEGER 0 or 1. Int
            // columns such as DefaultQiraAh and Language carry no check constraint, so the
            // database accepts any integer in them.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DefaultQiraAh = table.Column<int>(type: "INTEGER", nullable: false),
                    Language = table.Column<int>(type: "INTEGER", nullable: false),
                    LogoPath = table.Column<string>(type: "TEXT", nullable: true),
                    SchoolName = table.Column<string>(type: "TEXT", nullable: false),
                    SchoolNameAr = table.Column<string>(type: "TEXT", nullable: false),
                    SetupCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id makes it INTEGER PRIMARY KEY
                    // AUTOINCREMENT, so SQLite assigns ids and never reuses one from a deleted
                    // row. For example, with ids 1 to 3 present and 3 deleted, the next insert
                    // gets 4, not 3; every table but Surahs keys this way.
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // Students is the principal for MemorizationRecords, HifzSessions, AttendanceRecords
            // and ClassEnrollments, all with Cascade, so deleting one student deletes every row in
            // those four tables that points to it. Its string columns are non-nullable, so a
            // missing value has to be stored as an empty string rather than null; SQLite itself
            // does not enforce the maxLength values.
            migrationBuilder.CreateTable(
                name: "Students",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DateOfBirth = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EnrollmentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Gender = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    ParentName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ParentPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Students", x => x.Id);
                });

            // Surahs is keyed by Number with no autoincrement, because the seed below supplies the
            // numbers explicitly. Ayahs.SurahNumber references this column, so those fixed numbers
            // are the values Ayahs rows must use.
            migrationBuilder.CreateTable(
                name: "Surahs",
                columns: table => new
                {
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    AyahCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NameArabic = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    NameEnglish = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    NameTransliteration = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Surahs", x => x.Number);
                });

            // Teachers is referenced by Classes and HifzSessions through nullable TeacherId
            // columns with SetNull, so a teacher can be deleted while their classes and sessions
            // remain with TeacherId cleared. Email is required but has no unique index, so two
            // teachers may share an address.
            migrationBuilder.CreateTable(
                name: "Teachers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Gender = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    JoinDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Specialization = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Teachers", x => x.Id);
                });

            // Users has no foreign keys and nothing references it. Role is a plain integer and
            // PasswordHash is unbounded TEXT; Username uniqueness comes from the index created at
            // the end of Up, not from this table definition.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Username = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Each row records a span from FromAyah to ToAyah in one surah for one student.
            // SurahNumber has no foreign key to Surahs, so the database checks it against neither
            // the seeded numbers nor AyahCount, and SurahName is kept as a separate text copy. No
            // check constraint relates FromAyah to ToAyah.
            migrationBuilder.CreateTable(
                name: "MemorizationRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FromAyah = table.Column<int>(type: "INTEGER", nullable: false),
                    MemorizedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    ReviewedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SurahName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    SurahNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ToAyah = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MemorizationRecords", x => x.Id);
                    // With Cascade, deleting a student removes all of that student's memorization
                    // rows in the same statement.
                    table.ForeignKey(
                        name: "FK_MemorizationRecords_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ayahs stores one text per ayah per QiraAh value and gets no seed rows here. The
            // unique index created below rejects a second row for the same SurahNumber, AyahNumber
            // and QiraAh; for example, surah 1, ayah 2, QiraAh 0 can appear only once.
            migrationBuilder.CreateTable(
                name: "Ayahs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SurahNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    AyahNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    QiraAh = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ayahs", x => x.Id);
                    // Cascade from Surahs: deleting surah 2 removes every Ayahs row with
                    // SurahNumber 2, across all QiraAh values.
                    table.ForeignKey(
                        name: "FK_Ayahs_Surahs_SurahNumber",
                        column: x => x.SurahNumber,
                        principalTable: "Surahs",
                        principalColumn: "Number",
                        onDelete: ReferentialAction.Cascade);
                });

            // TeacherId is nullable, and the SetNull rule below depends on that. A non-null column
            // could not accept the null written into it when its teacher is deleted, so that
            // delete would fail.
            migrationBuilder.CreateTable(
                name: "Classes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TeacherId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Level = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Schedule = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Classes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Classes_Teachers_TeacherId",
                        column: x => x.TeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // HifzSessions has two foreign keys with different delete rules: the student link is
            // required and cascades, and the teacher link is optional and is set to null. Like
            // MemorizationRecords, it carries SurahNumber and SurahName with no key to Surahs, and
            // Grade and QiraAh are unconstrained integers.
            migrationBuilder.CreateTable(
                name: "HifzSessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    TeacherId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FromAyah = table.Column<int>(type: "INTEGER", nullable: false),
                    Grade = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    QiraAh = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SurahName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    SurahNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ToAyah = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HifzSessions", x => x.Id);
                    // Cascade: deleting a student deletes that student's sessions along with them.
                    table.ForeignKey(
                        name: "FK_HifzSessions_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull relies on TeacherId being nullable. A session keeps its grade, date
                    // and ayah range after its teacher is removed; only the teacher link becomes
                    // null.
                    table.ForeignKey(
                        name: "FK_HifzSessions_Teachers_TeacherId",
                        column: x => x.TeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each attendance row hangs from both a class and a student, each through Cascade, so
            // the row disappears when either parent is deleted. Date is stored as TEXT, which
            // governs how the unique index below compares it.
            migrationBuilder.CreateTable(
                name: "AttendanceRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SchoolClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttendanceRecords", x => x.Id);
                    // Deleting a class removes its attendance rows even though the students
                    // themselves remain.
                    table.ForeignKey(
                        name: "FK_AttendanceRecords_Classes_SchoolClassId",
                        column: x => x.SchoolClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AttendanceRecords_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ClassEnrollments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SchoolClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EnrollmentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClassEnrollments", x => x.Id);
                    // Deleting a class removes its enrollments; that class's attendance rows go
                    // through their own cascade, not through this key.
                    table.ForeignKey(
                        name: "FK_ClassEnrollments_Classes_SchoolClassId",
                        column: x => x.SchoolClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ClassEnrollments_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds rows numbered 1 through 114 in order, each with an ayah count and Arabic,
            // English and transliterated names. Because Number is given explicitly, Ayahs rows can
            // reference these numbers directly. Running this insert against a table that already
            // holds any of these numbers would violate PK_Surahs.
            migrationBuilder.InsertData(
                table: "Surahs",
                columns: new[] { "Number", "AyahCount", "NameArabic", "NameEnglish", "NameTransliteration" },
                values: new object[,]
                {
                    { 1, 7, "الفاتحة", "The Opening", "Al-Fatihah" },
                    { 2, 286, "البقرة", "The Cow", "Al-Baqarah" },
                    { 3, 200, "آل عمران", "Family of Imran", "Ali 'Imran" },
                    { 4, 176, "النساء", "The Women", "An-Nisa" },
                    { 5, 120, "المائدة", "The Table Spread", "Al-Ma'idah" },
                    { 6, 165, "الأنعام", "The Cattle", "Al-An'am" },
                    { 7, 206, "الأعراف", "The Heights", "Al-A'raf" },
                    { 8, 75, "الأنفال", "The Spoils of War", "Al-Anfal" },
                    { 9, 129, "التوبة", "The Repentance", "At-Tawbah" },
                    { 10, 109, "يونس", "Jonah", "Yunus" },
                    { 11, 123, "هود", "Hud", "Hud" },
                    { 12, 111, "يوسف", "Joseph", "Yusuf" },
                    { 13, 43, "الرعد", "The Thunder", "Ar-Ra'd" },
                    { 14, 52, "إبراهيم", "Abraham", "Ibrahim" },
                    { 15, 99, "الحجر", "The Rocky Tract", "Al-Hijr" },
                    { 16, 128, "النحل", "The Bee", "An-Nahl" },
                    { 17, 111, "الإسراء", "The Night Journey", "Al-Isra" },
                    { 18, 110, "الكهف", "The Cave", "Al-Kahf" },
                    { 19, 98, "مريم", "Mary", "Maryam" },
                    { 20, 135, "طه", "Taha", "Taha" },
                    { 21, 112, "الأنبياء", "The Prophets", "Al-Anbiya" },
                    { 22, 78, "الحج", "The Pilgrimage", "Al-Hajj" },
                    { 23, 118, "المؤمنون", "The Believers", "Al-Mu'minun" },
                    { 24, 64, "النور", "The Light", "An-Nur" },
                    { 25, 77, "الفرقان", "The Criterion", "Al-Furqan" },
                    { 26, 227, "الشعراء", "The Poets", "Ash-Shu'ara" },
                    { 27, 93, "النمل", "The Ant", "An-Naml" },
                    { 28, 88, "القصص", "The Stories", "Al-Qasas" },
                    { 29, 69, "العنكبوت", "The Spider", "Al-'Ankabut" },
                    { 30, 60, "الروم", "The Romans", "Ar-Rum" },
                    { 31, 34, "لقمان", "Luqman", "Luqman" },
                    { 32, 30, "السجدة", "The Prostration", "As-Sajdah" },
                    { 33, 73, "الأحزاب", "The Combined Forces", "Al-Ahzab" },
                    { 34, 54, "سبأ", "Sheba", "Saba" },
                    { 35, 45, "فاطر", "Originator", "Fatir" },
                    { 36, 83, "يس", "Ya Sin", "Ya-Sin" },
                    { 37, 182, "الصافات", "Those Who Set the Ranks", "As-Saffat" },
                    { 38, 88, "ص", "The Letter Sad", "Sad" },
                    { 39, 75, "الزمر", "The Troops", "Az-Zumar" },
                    { 40, 85, "غافر", "The Forgiver", "Ghafir" },
                    { 41, 54, "فصلت", "Explained in Detail", "Fussilat" },
                    { 42, 53, "الشورى", "The Consultation", "Ash-Shuraa" },
                    { 43, 89, "الزخرف", "The Ornaments of Gold", "Az-Zukhruf" },
                    { 44, 59, "الدخان", "The Smoke", "Ad-Dukhan" },
                    { 45, 37, "الجاثية", "The Crouching", "Al-Jathiyah" },
                    { 46, 35, "الأحقاف", "The Wind-Curved Sandhills", "Al-Ahqaf" },
                    { 47, 38, "محمد", "Muhammad", "Muhammad" },
                    { 48, 29, "الفتح", "The Victory", "Al-Fath" },
                    { 49, 18, "الحجرات", "The Rooms", "Al-Hujurat" },
                    { 50, 45, "ق", "The Letter Qaf", "Qaf" },
                    { 51, 60, "الذاريات", "The Winnowing Winds", "Adh-Dhariyat" },
                    { 52, 49, "الطور", "The Mount", "At-Tur" },
                    { 53, 62, "النجم", "The Star", "An-Najm" },
                    { 54, 55, "القمر", "The Moon", "Al-Qamar" },
                    { 55, 78, "الرحمن", "The Most Merciful", "Ar-Rahman" },
                    { 56, 96, "الواقعة", "The Inevitable", "Al-Waqi'ah" },
                    { 57, 29, "الحديد", "The Iron", "Al-Hadid" },
                    { 58, 22, "المجادلة", "The Pleading Woman", "Al-Mujadilah" },
                    { 59, 24, "الحشر", "The Exile", "Al-Hashr" },
                    { 60, 13, "الممتحنة", "She That Is To Be Examined", "Al-Mumtahanah" },
                    { 61, 14, "الصف", "The Ranks", "As-Saff" },
                    { 62, 11, "الجمعة", "The Congregation", "Al-Jumu'ah" },
                    { 63, 11, "المنافقون", "The Hypocrites", "Al-Munafiqun" },
                    { 64, 18, "التغابن", "The Mutual Disillusion", "At-Taghabun" },
                    { 65, 12, "الطلاق", "The Divorce", "At-Talaq" },
                    { 66, 12, "التحريم", "The Prohibition", "At-Tahrim" },
                    { 67, 30, "الملك", "The Sovereignty", "Al-Mulk" },
                    { 68, 52, "القلم", "The Pen", "Al-Qalam" },
                    { 69, 52, "الحاقة", "The Reality", "Al-Haqqah" },
                    { 70, 44, "المعارج", "The Ascending Stairways", "Al-Ma'arij" },
                    { 71, 28, "نوح", "Noah", "Nuh" },
                    { 72, 28, "الجن", "The Jinn", "Al-Jinn" },
                    { 73, 20, "المزمل", "The Enshrouded One", "Al-Muzzammil" },
                    { 74, 56, "المدثر", "The Cloaked One", "Al-Muddaththir" },
                    { 75, 40, "القيامة", "The Resurrection", "Al-Qiyamah" },
                    { 76, 31, "الإنسان", "Man", "Al-Insan" },
                    { 77, 50, "المرسلات", "The Emissaries", "Al-Mursalat" },
                    { 78, 40, "النبأ", "The Tidings", "An-Naba" },
                    { 79, 46, "النازعات", "Those Who Drag Forth", "An-Nazi'at" },
                    { 80, 42, "عبس", "He Frowned", "'Abasa" },
                    { 81, 29, "التكوير", "The Overthrowing", "At-Takwir" },
                    { 82, 19, "الانفطار", "The Cleaving", "Al-Infitar" },
                    { 83, 36, "المطففين", "Defrauding", "Al-Mutaffifin" },
                    { 84, 25, "الانشقاق", "The Sundering", "Al-Inshiqaq" },
                    { 85, 22, "البروج", "The Mansions of the Stars", "Al-Buruj" },
                    { 86, 17, "الطارق", "The Nightcomer", "At-Tariq" },
                    { 87, 19, "الأعلى", "The Most High", "Al-A'la" },
                    { 88, 26, "الغاشية", "The Overwhelming", "Al-Ghashiyah" },
                    { 89, 30, "الفجر", "The Dawn", "Al-Fajr" },
                    { 90, 20, "البلد", "The City", "Al-Balad" },
                    { 91, 15, "الشمس", "The Sun", "Ash-Shams" },
                    { 92, 21, "الليل", "The Night", "Al-Layl" },
                    { 93, 11, "الضحى", "The Morning Hours", "Ad-Duhaa" },
                    { 94, 8, "الشرح", "The Relief", "Ash-Sharh" },
                    { 95, 8, "التين", "The Fig", "At-Tin" },
                    { 96, 19, "العلق", "The Clot", "Al-'Alaq" },
                    { 97, 5, "القدر", "The Power", "Al-Qadr" },
                    { 98, 8, "البينة", "The Clear Proof", "Al-Bayyinah" },
                    { 99, 8, "الزلزلة", "The Earthquake", "Az-Zalzalah" },
                    { 100, 11, "العاديات", "The Courser", "Al-'Adiyat" },
                    { 101, 11, "القارعة", "The Calamity", "Al-Qari'ah" },
                    { 102, 8, "التكاثر", "Rivalry in World Increase", "At-Takathur" },
                    { 103, 3, "العصر", "The Declining Day", "Al-'Asr" },
                    { 104, 9, "الهمزة", "The Traducer", "Al-Humazah" },
                    { 105, 5, "الفيل", "The Elephant", "Al-Fil" },
                    { 106, 4, "قريش", "Quraysh", "Quraysh" },
                    { 107, 7, "الماعون", "The Small Kindnesses", "Al-Ma'un" },
                    { 108, 3, "الكوثر", "The Abundance", "Al-Kawthar" },
                    { 109, 6, "الكافرون", "The Disbelievers", "Al-Kafirun" },
                    { 110, 3, "النصر", "The Divine Support", "An-Nasr" },
                    { 111, 5, "المسد", "The Palm Fiber", "Al-Masad" },
                    { 112, 4, "الإخلاص", "The Sincerity", "Al-Ikhlas" },
                    { 113, 5, "الفلق", "The Daybreak", "Al-Falaq" },
                    { 114, 6, "الناس", "Mankind", "An-Nas" }
                });

            // This non-unique index on Date alone serves lookups across all classes for a day or
            // range. The composite unique index cannot do that, because Date is its last column
            // and SQLite uses an index only from its leftmost column onward.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_Date",
                table: "AttendanceRecords",
                column: "Date");

            // Allows one attendance row per class, student and Date value, and a second insert for
            // the same triple fails. Date is compared as its stored text, so two DateTime values
            // on the same day with different times are different keys. The rule therefore means
            // one row per day only when the stored values carry no time of day.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_SchoolClassId_StudentId_Date",
                table: "AttendanceRecords",
                columns: new[] { "SchoolClassId", "StudentId", "Date" },
                unique: true);

            // StudentId is second in the composite index, so lookups and cascades by student alone
            // need this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceRecords_StudentId",
                table: "AttendanceRecords",
                column: "StudentId");

            // SurahNumber leads this index, so it also serves the foreign key to Surahs and
            // lookups of all ayahs in one surah. No separate SurahNumber index is created for
            // Ayahs.
            migrationBuilder.CreateIndex(
                name: "IX_Ayahs_SurahNumber_AyahNumber_QiraAh",
                table: "Ayahs",
                columns: new[] { "SurahNumber", "AyahNumber", "QiraAh" },
                unique: true);

            // One enrollment row per class and student pair, and a second insert fails whatever
            // its IsActive value. So the same pair cannot appear twice, even with one row
            // inactive.
            migrationBuilder.CreateIndex(
                name: "IX_ClassEnrollments_SchoolClassId_StudentId",
                table: "ClassEnrollments",
                columns: new[] { "SchoolClassId", "StudentId" },
                unique: true);

            // SchoolClassId leads the unique index, so lookups and the cascade from Students by
            // StudentId alone use this index.
            migrationBuilder.CreateIndex(
                name: "IX_ClassEnrollments_StudentId",
                table: "ClassEnrollments",
                column: "StudentId");

            // Name is indexed but not unique, so two classes may share a name.
            migrationBuilder.CreateIndex(
                name: "IX_Classes_Name",
                table: "Classes",
                column: "Name");

            // Covers the TeacherId foreign key, which SQLite has to search to find the rows to
            // null when a teacher is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Classes_TeacherId",
                table: "Classes",
                column: "TeacherId");

            // Supports date and date-range queries on sessions. EF Core writes SQLite DateTime
            // text in a fixed year-first format, so ordering by the stored text follows time
            // order.
            migrationBuilder.CreateIndex(
                name: "IX_HifzSessions_SessionDate",
                table: "HifzSessions",
                column: "SessionDate");

            // Covers the StudentId foreign key that the student cascade searches, and per-student
            // session lists.
            migrationBuilder.CreateIndex(
                name: "IX_HifzSessions_StudentId",
                table: "HifzSessions",
                column: "StudentId");

            // Covers the nullable TeacherId key searched by the SetNull rule and by per-teacher
            // queries.
            migrationBuilder.CreateIndex(
                name: "IX_HifzSessions_TeacherId",
                table: "HifzSessions",
                column: "TeacherId");

            // Same date-range role as the SessionDate index, applied to the day a span was
            // memorized.
            migrationBuilder.CreateIndex(
                name: "IX_MemorizationRecords_MemorizedOn",
                table: "MemorizationRecords",
                column: "MemorizedOn");

            migrationBuilder.CreateIndex(
                name: "IX_MemorizationRecords_StudentId",
                table: "MemorizationRecords",
                column: "StudentId");

            // This index is not unique, so a student may hold several rows for the same surah,
            // even with the same FromAyah and ToAyah. It orders rows by student, then surah, then
            // start and end ayah, which suits finding a student's spans within one surah.
            migrationBuilder.CreateIndex(
                name: "IX_MemorizationRecords_StudentId_SurahNumber_FromAyah_ToAyah",
                table: "MemorizationRecords",
                columns: new[] { "StudentId", "SurahNumber", "FromAyah", "ToAyah" });

            // Non-unique, so two students with identical first and last names are allowed. The
            // index serves searches by FirstName, or by FirstName and LastName; a search by
            // LastName alone cannot use it.
            migrationBuilder.CreateIndex(
                name: "IX_Students_FirstName_LastName",
                table: "Students",
                columns: new[] { "FirstName", "LastName" });

            // Has the same shape as the Students name index: duplicate teacher names are allowed,
            // and LastName-only searches cannot use it.
            migrationBuilder.CreateIndex(
                name: "IX_Teachers_FirstName_LastName",
                table: "Teachers",
                columns: new[] { "FirstName", "LastName" });

            // Usernames must be unique, and a duplicate insert fails. SQLite compares TEXT with
            // BINARY collation by default, so "admin" and "Admin" count as different usernames
            // unless case is normalized before saving.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops each referencing table before the table it references: AttendanceRecords and
            // ClassEnrollments before Classes, Ayahs before Surahs, MemorizationRecords and
            // HifzSessions before Students, and Classes and HifzSessions before Teachers. Indexes
            // go with their tables, and dropping Surahs discards the seeded rows, so no separate
            // data delete is needed.
            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "AttendanceRecords");

            migrationBuilder.DropTable(
                name: "Ayahs");

            migrationBuilder.DropTable(
                name: "ClassEnrollments");

            migrationBuilder.DropTable(
                name: "MemorizationRecords");

            migrationBuilder.DropTable(
                name: "Users");

            // Surahs comes after Ayahs, the only table with a foreign key to it.
            migrationBuilder.DropTable(
                name: "Surahs");

            migrationBuilder.DropTable(
                name: "Classes");

            migrationBuilder.DropTable(
                name: "HifzSessions");

            // Students comes after all four tables that reference it have been dropped.
            migrationBuilder.DropTable(
                name: "Students");

            // Teachers comes last, after both Classes and HifzSessions, which hold TeacherId keys
            // to it.
            migrationBuilder.DropTable(
                name: "Teachers");
        }
    }
}
