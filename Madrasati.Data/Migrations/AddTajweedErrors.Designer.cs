using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Madrasati.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260505100039_AddTajweedErrors")]
    partial class AddTajweedErrors
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

            modelBuilder.Entity("Madrasati.Domain.Entities.AppSettings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("DefaultQiraAh")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Language")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LogoPath")
                        .HasColumnType("TEXT");

                    b.Property<string>("SchoolName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SchoolNameAr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("SetupCompleted")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AppSettings");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.AttendanceRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Date")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchoolClassId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StudentId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Date");

                    b.HasIndex("StudentId");

                    b.HasIndex("SchoolClassId", "StudentId", "Date")
                        .IsUnique();

                    b.ToTable("AttendanceRecords");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.Ayah", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AyahNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int>("QiraAh")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SurahNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SurahNumber", "AyahNumber", "QiraAh")
                        .IsUnique();

                    b.ToTable("Ayahs");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.ClassEnrollment", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EnrollmentDate")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SchoolClassId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StudentId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("StudentId");

                    b.HasIndex("SchoolClassId", "StudentId")
                        .IsUnique();

                    b.ToTable("ClassEnrollments");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.HifzSession", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("FromAyah")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Grade")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notes")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<int>("QiraAh")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("SessionDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("StudentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SurahName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<int>("SurahNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TeacherId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ToAyah")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SessionDate");

                    b.HasIndex("StudentId");

                    b.HasIndex("TeacherId");

                    b.ToTable("HifzSessions");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.HifzSessionTajweedError", b =>
                {
                    b.Property<int>("HifzSessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TajweedErrorTypeId")
                        .HasColumnType("INTEGER");

                    b.HasKey("HifzSessionId", "TajweedErrorTypeId");

                    b.HasIndex("TajweedErrorTypeId");

                    b.ToTable("HifzSessionTajweedErrors");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.MemorizationRecord", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("FromAyah")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("MemorizedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReviewedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StudentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SurahName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<int>("SurahNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ToAyah")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("MemorizedOn");

                    b.HasIndex("StudentId");

                    b.HasIndex("StudentId", "SurahNumber", "FromAyah", "ToAyah");

                    b.ToTable("MemorizationRecords");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.SchoolClass", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Level")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Schedule")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int?>("TeacherId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name");

                    b.HasIndex("TeacherId");

                    b.ToTable("Classes");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.Student", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DateOfBirth")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EnrollmentDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("FirstName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("Gender")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentPhone")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirstName", "LastName");

                    b.ToTable("Students");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.Surah", b =>
                {
                    b.Property<int>("Number")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AyahCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameArabic")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEnglish")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameTransliteration")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.HasKey("Number");

                    b.ToTable("Surahs");

                    b.HasData(
                        new { Number = 1, AyahCount = 7, NameArabic = "الفاتحة", NameEnglish = "The Opening", NameTransliteration = "Al-Fatihah" },
                        new { Number = 2, AyahCount = 286, NameArabic = "البقرة", NameEnglish = "The Cow", NameTransliteration = "Al-Baqarah" },
                        new { Number = 3, AyahCount = 200, NameArabic = "آل عمران", NameEnglish = "Family of Imran", NameTransliteration = "Ali 'Imran" },
                        new { Number = 4, AyahCount = 176, NameArabic = "النساء", NameEnglish = "The Women", NameTransliteration = "An-Nisa" },
                        new { Number = 5, AyahCount = 120, NameArabic = "المائدة", NameEnglish = "The Table Spread", NameTransliteration = "Al-Ma'idah" },
                        new { Number = 6, AyahCount = 165, NameArabic = "الأنعام", NameEnglish = "The Cattle", NameTransliteration = "Al-An'am" },
                        new { Number = 7, AyahCount = 206, NameArabic = "الأعراف", NameEnglish = "The Heights", NameTransliteration = "Al-A'raf" },
                        new { Number = 8, AyahCount = 75, NameArabic = "الأنفال", NameEnglish = "The Spoils of War", NameTransliteration = "Al-Anfal" },
                        new { Number = 9, AyahCount = 129, NameArabic = "التوبة", NameEnglish = "The Repentance", NameTransliteration = "At-Tawbah" },
                        new { Number = 10, AyahCount = 109, NameArabic = "يونس", NameEnglish = "Jonah", NameTransliteration = "Yunus" },
                        new { Number = 11, AyahCount = 123, NameArabic = "هود", NameEnglish = "Hud", NameTransliteration = "Hud" },
                        new { Number = 12, AyahCount = 111, NameArabic = "يوسف", NameEnglish = "Joseph", NameTransliteration = "Yusuf" },
                        new { Number = 13, AyahCount = 43, NameArabic = "الرعد", NameEnglish = "The Thunder", NameTransliteration = "Ar-Ra'd" },
                        new { Number = 14, AyahCount = 52, NameArabic = "إبراهيم", NameEnglish = "Abraham", NameTransliteration = "Ibrahim" },
                        new { Number = 15, AyahCount = 99, NameArabic = "الحجر", NameEnglish = "The Rocky Tract", NameTransliteration = "Al-Hijr" },
                        new { Number = 16, AyahCount = 128, NameArabic = "النحل", NameEnglish = "The Bee", NameTransliteration = "An-Nahl" },
                        new { Number = 17, AyahCount = 111, NameArabic = "الإسراء", NameEnglish = "The Night Journey", NameTransliteration = "Al-Isra" },
                        new { Number = 18, AyahCount = 110, NameArabic = "الكهف", NameEnglish = "The Cave", NameTransliteration = "Al-Kahf" },
                        new { Number = 19, AyahCount = 98, NameArabic = "مريم", NameEnglish = "Mary", NameTransliteration = "Maryam" },
                        new { Number = 20, AyahCount = 135, NameArabic = "طه", NameEnglish = "Taha", NameTransliteration = "Taha" },
                        new { Number = 21, AyahCount = 112, NameArabic = "الأنبياء", NameEnglish = "The Prophets", NameTransliteration = "Al-Anbiya" },
                        new { Number = 22, AyahCount = 78, NameArabic = "الحج", NameEnglish = "The Pilgrimage", NameTransliteration = "Al-Hajj" },
                        new { Number = 23, AyahCount = 118, NameArabic = "المؤمنون", NameEnglish = "The Believers", NameTransliteration = "Al-Mu'minun" },
                        new { Number = 24, AyahCount = 64, NameArabic = "النور", NameEnglish = "The Light", NameTransliteration = "An-Nur" },
                        new { Number = 25, AyahCount = 77, NameArabic = "الفرقان", NameEnglish = "The Criterion", NameTransliteration = "Al-Furqan" },
                        new { Number = 26, AyahCount = 227, NameArabic = "الشعراء", NameEnglish = "The Poets", NameTransliteration = "Ash-Shu'ara" },
                        new { Number = 27, AyahCount = 93, NameArabic = "النمل", NameEnglish = "The Ant", NameTransliteration = "An-Naml" },
                        new { Number = 28, AyahCount = 88, NameArabic = "القصص", NameEnglish = "The Stories", NameTransliteration = "Al-Qasas" },
                        new { Number = 29, AyahCount = 69, NameArabic = "العنكبوت", NameEnglish = "The Spider", NameTransliteration = "Al-'Ankabut" },
                        new { Number = 30, AyahCount = 60, NameArabic = "الروم", NameEnglish = "The Romans", NameTransliteration = "Ar-Rum" },
                        new { Number = 31, AyahCount = 34, NameArabic = "لقمان", NameEnglish = "Luqman", NameTransliteration = "Luqman" },
                        new { Number = 32, AyahCount = 30, NameArabic = "السجدة", NameEnglish = "The Prostration", NameTransliteration = "As-Sajdah" },
                        new { Number = 33, AyahCount = 73, NameArabic = "الأحزاب", NameEnglish = "The Combined Forces", NameTransliteration = "Al-Ahzab" },
                        new { Number = 34, AyahCount = 54, NameArabic = "سبأ", NameEnglish = "Sheba", NameTransliteration = "Saba" },
                        new { Number = 35, AyahCount = 45, NameArabic = "فاطر", NameEnglish = "Originator", NameTransliteration = "Fatir" },
                        new { Number = 36, AyahCount = 83, NameArabic = "يس", NameEnglish = "Ya Sin", NameTransliteration = "Ya-Sin" },
                        new { Number = 37, AyahCount = 182, NameArabic = "الصافات", NameEnglish = "Those Who Set the Ranks", NameTransliteration = "As-Saffat" },
                        new { Number = 38, AyahCount = 88, NameArabic = "ص", NameEnglish = "The Letter Sad", NameTransliteration = "Sad" },
                        new { Number = 39, AyahCount = 75, NameArabic = "الزمر", NameEnglish = "The Troops", NameTransliteration = "Az-Zumar" },
                        new { Number = 40, AyahCount = 85, NameArabic = "غافر", NameEnglish = "The Forgiver", NameTransliteration = "Ghafir" },
                        new { Number = 41, AyahCount = 54, NameArabic = "فصلت", NameEnglish = "Explained in Detail", NameTransliteration = "Fussilat" },
                        new { Number = 42, AyahCount = 53, NameArabic = "الشورى", NameEnglish = "The Consultation", NameTransliteration = "Ash-Shuraa" },
                        new { Number = 43, AyahCount = 89, NameArabic = "الزخرف", NameEnglish = "The Ornaments of Gold", NameTransliteration = "Az-Zukhruf" },
                        new { Number = 44, AyahCount = 59, NameArabic = "الدخان", NameEnglish = "The Smoke", NameTransliteration = "Ad-Dukhan" },
                        new { Number = 45, AyahCount = 37, NameArabic = "الجاثية", NameEnglish = "The Crouching", NameTransliteration = "Al-Jathiyah" },
                        new { Number = 46, AyahCount = 35, NameArabic = "الأحقاف", NameEnglish = "The Wind-Curved Sandhills", NameTransliteration = "Al-Ahqaf" },
                        new { Number = 47, AyahCount = 38, NameArabic = "محمد", NameEnglish = "Muhammad", NameTransliteration = "Muhammad" },
                        new { Number = 48, AyahCount = 29, NameArabic = "الفتح", NameEnglish = "The Victory", NameTransliteration = "Al-Fath" },
                        new { Number = 49, AyahCount = 18, NameArabic = "الحجرات", NameEnglish = "The Rooms", NameTransliteration = "Al-Hujurat" },
                        new { Number = 50, AyahCount = 45, NameArabic = "ق", NameEnglish = "The Letter Qaf", NameTransliteration = "Qaf" },
                        new { Number = 51, AyahCount = 60, NameArabic = "الذاريات", NameEnglish = "The Winnowing Winds", NameTransliteration = "Adh-Dhariyat" },
                        new { Number = 52, AyahCount = 49, NameArabic = "الطور", NameEnglish = "The Mount", NameTransliteration = "At-Tur" },
                        new { Number = 53, AyahCount = 62, NameArabic = "النجم", NameEnglish = "The Star", NameTransliteration = "An-Najm" },
                        new { Number = 54, AyahCount = 55, NameArabic = "القمر", NameEnglish = "The Moon", NameTransliteration = "Al-Qamar" },
                        new { Number = 55, AyahCount = 78, NameArabic = "الرحمن", NameEnglish = "The Most Merciful", NameTransliteration = "Ar-Rahman" },
                        new { Number = 56, AyahCount = 96, NameArabic = "الواقعة", NameEnglish = "The Inevitable", NameTransliteration = "Al-Waqi'ah" },
                        new { Number = 57, AyahCount = 29, NameArabic = "الحديد", NameEnglish = "The Iron", NameTransliteration = "Al-Hadid" },
                        new { Number = 58, AyahCount = 22, NameArabic = "المجادلة", NameEnglish = "The Pleading Woman", NameTransliteration = "Al-Mujadilah" },
                        new { Number = 59, AyahCount = 24, NameArabic = "الحشر", NameEnglish = "The Exile", NameTransliteration = "Al-Hashr" },
                        new { Number = 60, AyahCount = 13, NameArabic = "الممتحنة", NameEnglish = "She That Is To Be Examined", NameTransliteration = "Al-Mumtahanah" },
                        new { Number = 61, AyahCount = 14, NameArabic = "الصف", NameEnglish = "The Ranks", NameTransliteration = "As-Saff" },
                        new { Number = 62, AyahCount = 11, NameArabic = "الجمعة", NameEnglish = "The Congregation", NameTransliteration = "Al-Jumu'ah" },
                        new { Number = 63, AyahCount = 11, NameArabic = "المنافقون", NameEnglish = "The Hypocrites", NameTransliteration = "Al-Munafiqun" },
                        new { Number = 64, AyahCount = 18, NameArabic = "التغابن", NameEnglish = "The Mutual Disillusion", NameTransliteration = "At-Taghabun" },
                        new { Number = 65, AyahCount = 12, NameArabic = "الطلاق", NameEnglish = "The Divorce", NameTransliteration = "At-Talaq" },
                        new { Number = 66, AyahCount = 12, NameArabic = "التحريم", NameEnglish = "The Prohibition", NameTransliteration = "At-Tahrim" },
                        new { Number = 67, AyahCount = 30, NameArabic = "الملك", NameEnglish = "The Sovereignty", NameTransliteration = "Al-Mulk" },
                        new { Number = 68, AyahCount = 52, NameArabic = "القلم", NameEnglish = "The Pen", NameTransliteration = "Al-Qalam" },
                        new { Number = 69, AyahCount = 52, NameArabic = "الحاقة", NameEnglish = "The Reality", NameTransliteration = "Al-Haqqah" },
                        new { Number = 70, AyahCount = 44, NameArabic = "المعارج", NameEnglish = "The Ascending Stairways", NameTransliteration = "Al-Ma'arij" },
                        new { Number = 71, AyahCount = 28, NameArabic = "نوح", NameEnglish = "Noah", NameTransliteration = "Nuh" },
                        new { Number = 72, AyahCount = 28, NameArabic = "الجن", NameEnglish = "The Jinn", NameTransliteration = "Al-Jinn" },
                        new { Number = 73, AyahCount = 20, NameArabic = "المزمل", NameEnglish = "The Enshrouded One", NameTransliteration = "Al-Muzzammil" },
                        new { Number = 74, AyahCount = 56, NameArabic = "المدثر", NameEnglish = "The Cloaked One", NameTransliteration = "Al-Muddaththir" },
                        new { Number = 75, AyahCount = 40, NameArabic = "القيامة", NameEnglish = "The Resurrection", NameTransliteration = "Al-Qiyamah" },
                        new { Number = 76, AyahCount = 31, NameArabic = "الإنسان", NameEnglish = "Man", NameTransliteration = "Al-Insan" },
                        new { Number = 77, AyahCount = 50, NameArabic = "المرسلات", NameEnglish = "The Emissaries", NameTransliteration = "Al-Mursalat" },
                        new { Number = 78, AyahCount = 40, NameArabic = "النبأ", NameEnglish = "The Tidings", NameTransliteration = "An-Naba" },
                        new { Number = 79, AyahCount = 46, NameArabic = "النازعات", NameEnglish = "Those Who Drag Forth", NameTransliteration = "An-Nazi'at" },
                        new { Number = 80, AyahCount = 42, NameArabic = "عبس", NameEnglish = "He Frowned", NameTransliteration = "'Abasa" },
                        new { Number = 81, AyahCount = 29, NameArabic = "التكوير", NameEnglish = "The Overthrowing", NameTransliteration = "At-Takwir" },
                        new { Number = 82, AyahCount = 19, NameArabic = "الانفطار", NameEnglish = "The Cleaving", NameTransliteration = "Al-Infitar" },
                        new { Number = 83, AyahCount = 36, NameArabic = "المطففين", NameEnglish = "Defrauding", NameTransliteration = "Al-Mutaffifin" },
                        new { Number = 84, AyahCount = 25, NameArabic = "الانشقاق", NameEnglish = "The Sundering", NameTransliteration = "Al-Inshiqaq" },
                        new { Number = 85, AyahCount = 22, NameArabic = "البروج", NameEnglish = "The Mansions of the Stars", NameTransliteration = "Al-Buruj" },
                        new { Number = 86, AyahCount = 17, NameArabic = "الطارق", NameEnglish = "The Nightcomer", NameTransliteration = "At-Tariq" },
                        new { Number = 87, AyahCount = 19, NameArabic = "الأعلى", NameEnglish = "The Most High", NameTransliteration = "Al-A'la" },
                        new { Number = 88, AyahCount = 26, NameArabic = "الغاشية", NameEnglish = "The Overwhelming", NameTransliteration = "Al-Ghashiyah" },
                        new { Number = 89, AyahCount = 30, NameArabic = "الفجر", NameEnglish = "The Dawn", NameTransliteration = "Al-Fajr" },
                        new { Number = 90, AyahCount = 20, NameArabic = "البلد", NameEnglish = "The City", NameTransliteration = "Al-Balad" },
                        new { Number = 91, AyahCount = 15, NameArabic = "الشمس", NameEnglish = "The Sun", NameTransliteration = "Ash-Shams" },
                        new { Number = 92, AyahCount = 21, NameArabic = "الليل", NameEnglish = "The Night", NameTransliteration = "Al-Layl" },
                        new { Number = 93, AyahCount = 11, NameArabic = "الضحى", NameEnglish = "The Morning Hours", NameTransliteration = "Ad-Duhaa" },
                        new { Number = 94, AyahCount = 8, NameArabic = "الشرح", NameEnglish = "The Relief", NameTransliteration = "Ash-Sharh" },
                        new { Number = 95, AyahCount = 8, NameArabic = "التين", NameEnglish = "The Fig", NameTransliteration = "At-Tin" },
                        new { Number = 96, AyahCount = 19, NameArabic = "العلق", NameEnglish = "The Clot", NameTransliteration = "Al-'Alaq" },
                        new { Number = 97, AyahCount = 5, NameArabic = "القدر", NameEnglish = "The Power", NameTransliteration = "Al-Qadr" },
                        new { Number = 98, AyahCount = 8, NameArabic = "البينة", NameEnglish = "The Clear Proof", NameTransliteration = "Al-Bayyinah" },
                        new { Number = 99, AyahCount = 8, NameArabic = "الزلزلة", NameEnglish = "The Earthquake", NameTransliteration = "Az-Zalzalah" },
                        new { Number = 100, AyahCount = 11, NameArabic = "العاديات", NameEnglish = "The Courser", NameTransliteration = "Al-'Adiyat" },
                        new { Number = 101, AyahCount = 11, NameArabic = "القارعة", NameEnglish = "The Calamity", NameTransliteration = "Al-Qari'ah" },
                        new { Number = 102, AyahCount = 8, NameArabic = "التكاثر", NameEnglish = "Rivalry in World Increase", NameTransliteration = "At-Takathur" },
                        new { Number = 103, AyahCount = 3, NameArabic = "العصر", NameEnglish = "The Declining Day", NameTransliteration = "Al-'Asr" },
                        new { Number = 104, AyahCount = 9, NameArabic = "الهمزة", NameEnglish = "The Traducer", NameTransliteration = "Al-Humazah" },
                        new { Number = 105, AyahCount = 5, NameArabic = "الفيل", NameEnglish = "The Elephant", NameTransliteration = "Al-Fil" },
                        new { Number = 106, AyahCount = 4, NameArabic = "قريش", NameEnglish = "Quraysh", NameTransliteration = "Quraysh" },
                        new { Number = 107, AyahCount = 7, NameArabic = "الماعون", NameEnglish = "The Small Kindnesses", NameTransliteration = "Al-Ma'un" },
                        new { Number = 108, AyahCount = 3, NameArabic = "الكوثر", NameEnglish = "The Abundance", NameTransliteration = "Al-Kawthar" },
                        new { Number = 109, AyahCount = 6, NameArabic = "الكافرون", NameEnglish = "The Disbelievers", NameTransliteration = "Al-Kafirun" },
                        new { Number = 110, AyahCount = 3, NameArabic = "النصر", NameEnglish = "The Divine Support", NameTransliteration = "An-Nasr" },
                        new { Number = 111, AyahCount = 5, NameArabic = "المسد", NameEnglish = "The Palm Fiber", NameTransliteration = "Al-Masad" },
                        new { Number = 112, AyahCount = 4, NameArabic = "الإخلاص", NameEnglish = "The Sincerity", NameTransliteration = "Al-Ikhlas" },
                        new { Number = 113, AyahCount = 5, NameArabic = "الفلق", NameEnglish = "The Daybreak", NameTransliteration = "Al-Falaq" },
                        new { Number = 114, AyahCount = 6, NameArabic = "الناس", NameEnglish = "Mankind", NameTransliteration = "An-Nas" });
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.TajweedErrorType", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameArabic")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEnglish")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameFrench")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Code")
                        .IsUnique();

                    b.ToTable("TajweedErrorTypes");

                    b.HasData(
                        new { Id = 1, Code = "Madd", IsActive = true, NameArabic = "المد", NameEnglish = "Madd", NameFrench = "Madd" },
                        new { Id = 2, Code = "Ghunnah", IsActive = true, NameArabic = "الغنة", NameEnglish = "Ghunnah", NameFrench = "Ghunnah" },
                        new { Id = 3, Code = "Qalqalah", IsActive = true, NameArabic = "القلقلة", NameEnglish = "Qalqalah", NameFrench = "Qalqalah" },
                        new { Id = 4, Code = "Idgham", IsActive = true, NameArabic = "الإدغام", NameEnglish = "Idgham", NameFrench = "Idgham" },
                        new { Id = 5, Code = "Ikhfa", IsActive = true, NameArabic = "الإخفاء", NameEnglish = "Ikhfa", NameFrench = "Ikhfa" },
                        new { Id = 6, Code = "Iqlab", IsActive = true, NameArabic = "الإقلاب", NameEnglish = "Iqlab", NameFrench = "Iqlab" },
                        new { Id = 7, Code = "Izhar", IsActive = true, NameArabic = "الإظهار", NameEnglish = "Izhar", NameFrench = "Izhar" },
                        new { Id = 8, Code = "Makharij", IsActive = true, NameArabic = "المخارج", NameEnglish = "Articulation points", NameFrench = "Points d'articulation" },
                        new { Id = 9, Code = "Sifat", IsActive = true, NameArabic = "الصفات", NameEnglish = "Letter characteristics", NameFrench = "Caractéristiques des lettres" },
                        new { Id = 10, Code = "WaqfIbtida", IsActive = true, NameArabic = "الوقف والابتداء", NameEnglish = "Stopping and starting", NameFrench = "Arrêt et reprise" });
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.Teacher", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("FirstName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("Gender")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("JoinDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<string>("Specialization")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirstName", "LastName");

                    b.ToTable("Teachers");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.User", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastLoginAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Role")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Username")
                        .IsUnique();

                    b.ToTable("Users");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.AttendanceRecord", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.SchoolClass", "SchoolClass")
                        .WithMany()
                        .HasForeignKey("SchoolClassId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Madrasati.Domain.Entities.Student", "Student")
                        .WithMany()
                        .HasForeignKey("StudentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("SchoolClass");

                    b.Navigation("Student");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.Ayah", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.Surah", "Surah")
                        .WithMany()
                        .HasForeignKey("SurahNumber")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Surah");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.ClassEnrollment", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.SchoolClass", "SchoolClass")
                        .WithMany("Enrollments")
                        .HasForeignKey("SchoolClassId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Madrasati.Domain.Entities.Student", "Student")
                        .WithMany()
                        .HasForeignKey("StudentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("SchoolClass");

                    b.Navigation("Student");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.HifzSession", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.Student", "Student")
                        .WithMany()
                        .HasForeignKey("StudentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Madrasati.Domain.Entities.Teacher", "Teacher")
                        .WithMany()
                        .HasForeignKey("TeacherId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Student");

                    b.Navigation("Teacher");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.HifzSessionTajweedError", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.HifzSession", "HifzSession")
                        .WithMany("TajweedErrors")
                        .HasForeignKey("HifzSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Madrasati.Domain.Entities.TajweedErrorType", "TajweedErrorType")
                        .WithMany()
                        .HasForeignKey("TajweedErrorTypeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("HifzSession");

                    b.Navigation("TajweedErrorType");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.MemorizationRecord", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.Student", "Student")
                        .WithMany()
                        .HasForeignKey("StudentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Student");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.SchoolClass", b =>
                {
                    b.HasOne("Madrasati.Domain.Entities.Teacher", "Teacher")
                        .WithMany()
                        .HasForeignKey("TeacherId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Teacher");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.HifzSession", b =>
                {
                    b.Navigation("TajweedErrors");
                });

            modelBuilder.Entity("Madrasati.Domain.Entities.SchoolClass", b =>
                {
                    b.Navigation("Enrollments");
                });
#pragma warning restore 612, 618
        }
    }
}
