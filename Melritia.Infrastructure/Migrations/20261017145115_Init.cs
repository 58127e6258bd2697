/*
 * Creates the application's initial MySQL schema through EF Core with the Pomelo MySQL provider,
 * whose annotations set the utf8mb4 character set and auto-increment ids. Up first sets the
 * database character set, then creates twenty-three tables, each with an int identity primary key,
 * and adds all indexes only after every table exists. A table that holds a foreign key is always
 * created after the table it points to: depts comes before cadres, and cadres and meetings come
 * before the tables that depend on them. Down drops tables with the dependent ones first, so no
 * remaining foreign key blocks a drop. The six foreign keys, on cadres, cadrefamilies, cadrenotes,
 * cadreresumes and meetingcadres, are the only links the database enforces; every other id column
 * is a plain int.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Melritia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Init : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sets the database default character set to utf8mb4, so a table created later without
            // its own setting also uses it. Every table and string column below repeats the
            // annotation, which keeps them utf8mb4 even if the database default changes. utf8mb4
            // stores up to four bytes per character, so a varchar(64) value may take up to 256
            // bytes.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each row pairs a DocId with a CadreId and a Sort value. The table declares no index
            // and no foreign key, so the database accepts duplicate pairs and ids that match no
            // row, and a lookup by DocId must scan the table.
            migrationBuilder.CreateTable(
                name: "appointdoccadres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    DocId = table.Column<int>(type: "int", nullable: false),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    Sort = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // MySQL ignores the name given to a primary key and always calls it PRIMARY.
                    // The Id column is filled by AUTO_INCREMENT through the IdentityColumn
                    // strategy above.
                    table.PrimaryKey("PK_appointdoccadres", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds documents per meeting. MeetingId is required but DeptId may be null, and a
            // unique index created further down covers the two together. FileSize is bigint, so
            // sizes above 2,147,483,647 bytes still fit, where an int column would overflow.
            migrationBuilder.CreateTable(
                name: "appointdocs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    MeetingId = table.Column<int>(type: "int", nullable: false),
                    DeptId = table.Column<int>(type: "int", nullable: true),
                    DocNo = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Title = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Persons = table.Column<int>(type: "int", nullable: false),
                    Pages = table.Column<int>(type: "int", nullable: false),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    FilePath = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Version = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UploadedBy = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UploadedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Status = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsDeleted = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // MeetingId and DeptId have no foreign key, so the database does not check
                    // either id, and deleting a meeting or department leaves these rows in place.
                    table.PrimaryKey("PK_appointdocs", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds audit entries. At and Action are required, but every user field is nullable,
            // so an entry can be stored without a user. UserName is kept as text of up to 32
            // characters beside UserId, and the three audit indexes below all end in At to serve
            // time-ordered queries.
            migrationBuilder.CreateTable(
                name: "auditlogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    At = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    UserName = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Role = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Action = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Target = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Detail = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Ip = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Device = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Success = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Success is an int column rather than a boolean type, and the schema does not
                    // limit its values. Detail is capped at 1000 characters; under MySQL strict
                    // mode a longer value is rejected with an error rather than truncated.
                    table.PrimaryKey("PK_auditlogs", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds related persons of a cadre. CadreId has no foreign key here, unlike in
            // cadrefamilies, so deleting a cadre does not cascade to this table and its rows stay
            // behind.
            migrationBuilder.CreateTable(
                name: "cadrerelations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    RelatedName = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Relation = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RelatedPost = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // The primary key is the only constraint on this table. The CadreId index
                    // added later is not unique, so one cadre may have any number of rows.
                    table.PrimaryKey("PK_cadrerelations", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds data packages per meeting. PkgNo is required and is made unique across all
            // packages by an index below. MeetingId is indexed but not unique, so one meeting can
            // have several packages. ExpireAt and DownloadedAt are nullable datetime(6) values,
            // which store no time zone.
            migrationBuilder.CreateTable(
                name: "datapackages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    MeetingId = table.Column<int>(type: "int", nullable: false),
                    PkgNo = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Encrypt = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PwdHash = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ExpireAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ClearPolicy = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Watermark = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FontLevel = table.Column<string>(type: "varchar(8)", maxLength: 8, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AllowFontChange = table.Column<int>(type: "int", nullable: false),
                    SwitchesJson = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FilePath = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    CreatedBy = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    DownloadedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // MeetingId has no foreign key, so packages survive the deletion of their
                    // meeting. packagedevices and packageitems also hold a PackageId for this
                    // table with no constraint.
                    table.PrimaryKey("PK_datapackages", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // depts must exist before cadres is created, because cadres declares a foreign key on
            // depts.Id and MySQL rejects a foreign key whose referenced table does not exist yet.
            migrationBuilder.CreateTable(
                name: "depts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Code = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Duty = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Leader = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Sort = table.Column<int>(type: "int", nullable: false),
                    Enabled = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Code is made unique by an index created later. Name is required but may
                    // repeat between departments.
                    table.PrimaryKey("PK_depts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Groups dictionary entries by Type. The unique (Type, Code) index below lets the same
            // Code appear under different types: ("A", "01") and ("B", "01") are both accepted,
            // but a second ("A", "01") is rejected.
            migrationBuilder.CreateTable(
                name: "dictitems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Type = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Code = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Label = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Enabled = table.Column<int>(type: "int", nullable: false),
                    Sort = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Enabled and Sort are non-nullable ints with no default declared, so under
                    // MySQL strict mode every insert must supply them.
                    table.PrimaryKey("PK_dictitems", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds uploaded materials per meeting, each optionally tied to a cadre or a
            // department. PrevStatus and TrashPath have no length and so become longtext, which
            // MySQL cannot index without a prefix length. DeletedAt, PrevStatus and TrashPath are
            // all nullable.
            migrationBuilder.CreateTable(
                name: "materials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    MeetingId = table.Column<int>(type: "int", nullable: false),
                    CadreId = table.Column<int>(type: "int", nullable: true),
                    DeptId = table.Column<int>(type: "int", nullable: true),
                    Type = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Title = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FileName = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FilePath = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    Pages = table.Column<int>(type: "int", nullable: false),
                    Version = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UploadedBy = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UploadedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Status = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Seq = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    IsDeleted = table.Column<int>(type: "int", nullable: false),
                    PrevStatus = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TrashPath = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // MeetingId, CadreId and DeptId have no foreign keys. The database does not
                    // check them against meetings, cadres or depts, and it does not remove
                    // materials when those rows are deleted.
                    table.PrimaryKey("PK_materials", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds meetings. Type, Name and Status are required strings, and SessionNo is an
            // optional int. IsDeleted is an int column, so a meeting with that flag set is still a
            // row, and its meetingcadres rows remain until a real DELETE cascades to them.
            migrationBuilder.CreateTable(
                name: "meetings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Type = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SessionNo = table.Column<int>(type: "int", nullable: true),
                    Name = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    HeldAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Place = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Host = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Secret = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SecretStars = table.Column<string>(type: "varchar(8)", maxLength: 8, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PwdLevel = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Remark = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BatchNo = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsDeleted = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // meetings is created before meetingcadres, which declares a cascading foreign
                    // key on meetings.Id.
                    table.PrimaryKey("PK_meetings", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Links a package to a pad device by PackageId and PadId. The unique index below
            // allows each pair once: (3, 7) can be stored only once, while (3, 8) is a separate
            // row. Neither column has a foreign key.
            migrationBuilder.CreateTable(
                name: "packagedevices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    PackageId = table.Column<int>(type: "int", nullable: false),
                    PadId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The key is a surrogate Id, so a separate index, not the primary key, keeps
                    // the (PackageId, PadId) pair unique.
                    table.PrimaryKey("PK_packagedevices", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Lists the material types included in a package. The unique (PackageId, MaterialType)
            // index below allows each type at most once per package, with its own Enabled and Sort
            // values.
            migrationBuilder.CreateTable(
                name: "packageitems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    PackageId = table.Column<int>(type: "int", nullable: false),
                    MaterialType = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Enabled = table.Column<int>(type: "int", nullable: false),
                    Sort = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // As in packagedevices, PackageId here has no foreign key to datapackages.
                    table.PrimaryKey("PK_packageitems", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds pad devices, identified by PadNo, a required string of up to 32 characters
            // that is unique across the table.
            migrationBuilder.CreateTable(
                name: "paddevices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    PadNo = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Model = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    OwnerLabel = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // readreceipts refers to pads by PadNo text rather than by this Id, and no
                    // constraint enforces that link.
                    table.PrimaryKey("PK_paddevices", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds password history entries, each with a required PwdHash of up to 128
            // characters. The (UserId, ChangedAt) index below is not unique, so two entries for
            // one user with the same timestamp are both accepted.
            migrationBuilder.CreateTable(
                name: "pwdhistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    PwdHash = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ChangedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // UserId has no foreign key to sysusers, so history rows remain after a user
                    // row is deleted.
                    table.PrimaryKey("PK_pwdhistories", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds read receipts. All four columns of the unique index below are NOT NULL, so
            // MySQL's acceptance of repeated NULLs never applies. A second receipt with the same
            // meeting, cadre, material type and pad fails with a duplicate-key error.
            migrationBuilder.CreateTable(
                name: "readreceipts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    MeetingId = table.Column<int>(type: "int", nullable: false),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    MaterialType = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PadNo = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ReadAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ImportedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ImportedBy = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // MeetingId and CadreId are plain ints here, with no foreign key to meetings
                    // or cadres.
                    table.PrimaryKey("PK_readreceipts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds key/value settings. ConfigKey is required and unique, and ConfigValue is
            // nullable and capped at 512 characters. IsSecret is an int column rather than a
            // boolean type, and UpdatedAt and UpdatedBy are nullable.
            migrationBuilder.CreateTable(
                name: "sysconfigs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    ConfigKey = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ConfigValue = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Remark = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsSecret = table.Column<int>(type: "int", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // The table itself declares only the primary key. ConfigKey becomes unique
                    // through the index created after all tables.
                    table.PrimaryKey("PK_sysconfigs", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds roles with a unique Code and a Perms string of up to 1000 characters. The
            // schema places no limit on the format of Perms.
            migrationBuilder.CreateTable(
                name: "sysroles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Code = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Perms = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Sort = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // sysuserroles stores this Id as RoleId without a foreign key.
                    table.PrimaryKey("PK_sysroles", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Joins users to roles. The unique (UserId, RoleId) index below stops one role being
            // assigned twice to the same user: (4, 2) can be stored once, while (4, 3) is a
            // separate row.
            migrationBuilder.CreateTable(
                name: "sysuserroles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    RoleId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // No foreign key exists here, so deleting a sysusers or sysroles row does not
                    // remove the matching rows in this table.
                    table.PrimaryKey("PK_sysuserroles", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds user accounts. Account, RealName and PwdHash are required, while PwdSalt is
            // optional. FailCount and TokenVersion are required ints. LockedUntil is a nullable
            // datetime(6), where null means no lock time is stored. DeptId is a plain int with no
            // foreign key to depts.
            migrationBuilder.CreateTable(
                name: "sysusers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Account = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RealName = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeptId = table.Column<int>(type: "int", nullable: true),
                    DataScope = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PwdHash = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PwdSalt = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PwdUpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Enabled = table.Column<int>(type: "int", nullable: false),
                    FailCount = table.Column<int>(type: "int", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    TokenVersion = table.Column<int>(type: "int", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. Account becomes unique through the
                    // indexes further down.
                    table.PrimaryKey("PK_sysusers", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds cadre records with many optional text fields; Name is the only required
            // string. Birth, PartyDate and WorkDate are varchar(16) rather than date types, so
            // MySQL does not check them as dates and compares them as text. IdCard has no length
            // and becomes longtext.
            migrationBuilder.CreateTable(
                name: "cadres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    DeptId = table.Column<int>(type: "int", nullable: true),
                    Name = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IdCard = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Sex = table.Column<string>(type: "varchar(4)", maxLength: 4, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Birth = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Nation = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    NativePlace = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BirthPlace = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PartyDate = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    WorkDate = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Health = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TechPost = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Expertise = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduFullSchool = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduFullMajor = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduFullLevel = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduFullDegree = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduInSchool = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduInMajor = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduInLevel = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EduInDegree = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CurrentPost = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ProposedPost = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DismissPost = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Rewards = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Exams = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AppointReason = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Kw = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Perf = table.Column<string>(type: "varchar(2000)", maxLength: 2000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Care = table.Column<string>(type: "varchar(2000)", maxLength: 2000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Suggest = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PhotoPath = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // cadres is created after depts and before cadrefamilies, cadrenotes,
                    // cadreresumes and meetingcadres, because those four declare foreign keys on
                    // cadres.Id.
                    table.PrimaryKey("PK_cadres", x => x.Id);
                    // DeptId is nullable, so a cadre may have no department. With Restrict,
                    // deleting a department that any cadre still points to fails with a
                    // foreign-key error. For example, if cadre 10 is in department 2, a DELETE of
                    // department 2 is rejected until cadre 10's DeptId changes or cadre 10 is
                    // removed.
                    table.ForeignKey(
                        name: "FK_cadres_depts_DeptId",
                        column: x => x.DeptId,
                        principalTable: "depts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds family members of a cadre, ordered by Sort. Age is text of up to 8 characters,
            // so MySQL does not check it as a number.
            migrationBuilder.CreateTable(
                name: "cadrefamilies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    Sort = table.Column<int>(type: "int", nullable: false),
                    Relation = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Age = table.Column<string>(type: "varchar(8)", maxLength: 8, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Political = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    WorkUnit = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cadrefamilies", x => x.Id);
                    // With Cascade, deleting a cadres row also deletes its family rows. Because
                    // CadreId is required and covered by this key, an insert is rejected if its
                    // CadreId matches no existing cadre.
                    table.ForeignKey(
                        name: "FK_cadrefamilies_cadres_CadreId",
                        column: x => x.CadreId,
                        principalTable: "cadres",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds notes on a cadre. A note may be tied to a meeting through a nullable
            // MeetingId, which has no foreign key. Content is required and holds up to 1000
            // characters.
            migrationBuilder.CreateTable(
                name: "cadrenotes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    MeetingId = table.Column<int>(type: "int", nullable: true),
                    FieldName = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Content = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Source = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Author = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cadrenotes", x => x.Id);
                    // Deleting a cadre removes its notes through this cascade. Deleting a meeting
                    // leaves notes that hold that MeetingId, because no constraint covers that
                    // column.
                    table.ForeignKey(
                        name: "FK_cadrenotes_cadres_CadreId",
                        column: x => x.CadreId,
                        principalTable: "cadres",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Holds resume lines of a cadre, each with an optional Period label and a Sort value.
            // Content is required and holds up to 500 characters.
            migrationBuilder.CreateTable(
                name: "cadreresumes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    Sort = table.Column<int>(type: "int", nullable: false),
                    Period = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Content = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cadreresumes", x => x.Id);
                    // Like family rows and notes, resume rows are removed when their cadre is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_cadreresumes_cadres_CadreId",
                        column: x => x.CadreId,
                        principalTable: "cadres",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Links cadres to meetings, with per-link fields such as SortNo, IssueNo, Result, Vote
            // and DecidedAt. It is created last because it holds foreign keys to both cadres and
            // meetings.
            migrationBuilder.CreateTable(
                name: "meetingcadres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    MeetingId = table.Column<int>(type: "int", nullable: false),
                    CadreId = table.Column<int>(type: "int", nullable: false),
                    SortNo = table.Column<int>(type: "int", nullable: true),
                    IssueNo = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Result = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Vote = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Remark = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DecidedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_meetingcadres", x => x.Id);
                    // Deleting a cadre removes all of that cadre's meeting links.
                    table.ForeignKey(
                        name: "FK_meetingcadres_cadres_CadreId",
                        column: x => x.CadreId,
                        principalTable: "cadres",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a meeting also removes its rows here, so a link disappears when
                    // either side is deleted. An insert whose MeetingId or CadreId matches no
                    // existing row is rejected.
                    table.ForeignKey(
                        name: "FK_meetingcadres_meetings_MeetingId",
                        column: x => x.MeetingId,
                        principalTable: "meetings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // DeptId is nullable, and MySQL unique indexes treat NULLs as distinct. Two documents
            // with MeetingId 5 and DeptId NULL are both accepted, but a second row with (5, 3) is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_appointdocs_MeetingId_DeptId",
                table: "appointdocs",
                columns: new[] { "MeetingId", "DeptId" },
                unique: true);

            // When Action is compared for equality, this index returns the matching rows already
            // ordered by At. It serves queries that filter by action and sort by time or select a
            // time range.
            migrationBuilder.CreateIndex(
                name: "IX_auditlogs_Action_At",
                table: "auditlogs",
                columns: new[] { "Action", "At" });

            // Serves time-range scans and ordering across all actions and users. The two composite
            // indexes cannot do this because their first column is not At.
            migrationBuilder.CreateIndex(
                name: "IX_auditlogs_At",
                table: "auditlogs",
                column: "At");

            // Follows the same pattern per user name. UserName is nullable, so entries without a
            // name share the NULL key prefix and are found with IS NULL.
            migrationBuilder.CreateIndex(
                name: "IX_auditlogs_UserName_At",
                table: "auditlogs",
                columns: new[] { "UserName", "At" });

            // Lets a cadre's family rows be read in Sort order straight from the index. CadreId is
            // its leftmost column, which is what InnoDB needs for an index to serve the foreign
            // key.
            migrationBuilder.CreateIndex(
                name: "IX_cadrefamilies_CadreId_Sort",
                table: "cadrefamilies",
                columns: new[] { "CadreId", "Sort" });

            // Finds notes by cadre, optionally narrowed to one meeting. Notes whose MeetingId is
            // NULL are matched with IS NULL on the second column.
            migrationBuilder.CreateIndex(
                name: "IX_cadrenotes_CadreId_MeetingId",
                table: "cadrenotes",
                columns: new[] { "CadreId", "MeetingId" });

            // This is the only index on cadrerelations, and it is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_cadrerelations_CadreId",
                table: "cadrerelations",
                column: "CadreId");

            // Uses the same layout as the family index, so resume rows are read per cadre in Sort
            // order.
            migrationBuilder.CreateIndex(
                name: "IX_cadreresumes_CadreId_Sort",
                table: "cadreresumes",
                columns: new[] { "CadreId", "Sort" });

            // Searches cadres within a department by name. DeptId comes first, so a search by Name
            // alone cannot seek on this index. The index is not unique, so two cadres with the
            // same name in one department are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_cadres_DeptId_Name",
                table: "cadres",
                columns: new[] { "DeptId", "Name" });

            // The index is not unique, which allows several packages per meeting.
            migrationBuilder.CreateIndex(
                name: "IX_datapackages_MeetingId",
                table: "datapackages",
                column: "MeetingId");

            // PkgNo is required and unique, so inserting a second package with an existing PkgNo
            // fails with a duplicate-key error.
            migrationBuilder.CreateIndex(
                name: "IX_datapackages_PkgNo",
                table: "datapackages",
                column: "PkgNo",
                unique: true);

            // Code is required, so the NULL exception never applies and every department code is
            // unique.
            migrationBuilder.CreateIndex(
                name: "IX_depts_Code",
                table: "depts",
                column: "Code",
                unique: true);

            // Both columns are required, so every (Type, Code) pair is unique with no NULL
            // exception.
            migrationBuilder.CreateIndex(
                name: "IX_dictitems_Type_Code",
                table: "dictitems",
                columns: new[] { "Type", "Code" },
                unique: true);

            // Lists the materials of a meeting, optionally by department. It is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_materials_MeetingId_DeptId",
                table: "materials",
                columns: new[] { "MeetingId", "DeptId" });

            // CadreId is nullable, so for materials without a cadre the rule does not hold: two
            // rows of (5, "X", NULL) are both accepted, while two rows of (5, "X", 9) collide.
            // Rows with IsDeleted set still hold their key, so a new material with the same
            // meeting, type and cadre is rejected while the old row exists.
            migrationBuilder.CreateIndex(
                name: "IX_materials_MeetingId_Type_CadreId",
                table: "materials",
                columns: new[] { "MeetingId", "Type", "CadreId" },
                unique: true);

            // The unique index below begins with MeetingId, so lookups by cadre and the cadres
            // foreign key rely on this separate CadreId index.
            migrationBuilder.CreateIndex(
                name: "IX_meetingcadres_CadreId",
                table: "meetingcadres",
                column: "CadreId");

            // Both columns are required, so each cadre appears at most once per meeting; adding
            // cadre 9 to meeting 5 twice fails. With MeetingId as its leftmost column, this index
            // also serves the meetings foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_meetingcadres_MeetingId_CadreId",
                table: "meetingcadres",
                columns: new[] { "MeetingId", "CadreId" },
                unique: true);

            // Orders a meeting's cadres by SortNo. The index is not unique and SortNo is nullable,
            // so equal or missing sort numbers are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_meetingcadres_MeetingId_SortNo",
                table: "meetingcadres",
                columns: new[] { "MeetingId", "SortNo" });

            // Provides non-unique lookups by BatchNo, which is nullable.
            migrationBuilder.CreateIndex(
                name: "IX_meetings_BatchNo",
                table: "meetings",
                column: "BatchNo");

            // Finds meetings by Type and SessionNo. The index is not unique, so two meetings of
            // the same type can share a session number.
            migrationBuilder.CreateIndex(
                name: "IX_meetings_Type_SessionNo",
                table: "meetings",
                columns: new[] { "Type", "SessionNo" });

            // Keeps each (PackageId, PadId) pair to a single row.
            migrationBuilder.CreateIndex(
                name: "IX_packagedevices_PackageId_PadId",
                table: "packagedevices",
                columns: new[] { "PackageId", "PadId" },
                unique: true);

            // Allows one row per material type in each package.
            migrationBuilder.CreateIndex(
                name: "IX_packageitems_PackageId_MaterialType",
                table: "packageitems",
                columns: new[] { "PackageId", "MaterialType" },
                unique: true);

            // Makes PadNo unique across all devices.
            migrationBuilder.CreateIndex(
                name: "IX_paddevices_PadNo",
                table: "paddevices",
                column: "PadNo",
                unique: true);

            // Reads a user's password history ordered by ChangedAt, in either direction. It is not
            // unique.
            migrationBuilder.CreateIndex(
                name: "IX_pwdhistories_UserId_ChangedAt",
                table: "pwdhistories",
                columns: new[] { "UserId", "ChangedAt" });

            // Provides a non-unique MeetingId index for listing a meeting's receipts.
            migrationBuilder.CreateIndex(
                name: "IX_readreceipts_MeetingId",
                table: "readreceipts",
                column: "MeetingId");

            // Allows one receipt per (MeetingId, CadreId, MaterialType, PadNo). Inserting the same
            // four values again raises a duplicate-key error instead of adding a row.
            migrationBuilder.CreateIndex(
                name: "IX_readreceipts_MeetingId_CadreId_MaterialType_PadNo",
                table: "readreceipts",
                columns: new[] { "MeetingId", "CadreId", "MaterialType", "PadNo" },
                unique: true);

            // Allows one row per configuration key.
            migrationBuilder.CreateIndex(
                name: "IX_sysconfigs_ConfigKey",
                table: "sysconfigs",
                column: "ConfigKey",
                unique: true);

            // Makes role codes unique.
            migrationBuilder.CreateIndex(
                name: "IX_sysroles_Code",
                table: "sysroles",
                column: "Code",
                unique: true);

            // Allows each user-role pair only once.
            migrationBuilder.CreateIndex(
                name: "IX_sysuserroles_UserId_RoleId",
                table: "sysuserroles",
                columns: new[] { "UserId", "RoleId" },
                unique: true);

            // Makes account names unique, so creating a second user with an existing Account
            // fails. If the column collation is case-insensitive, as MySQL's default utf8mb4
            // collations are, "Ab" and "ab" also collide.
            migrationBuilder.CreateIndex(
                name: "IX_sysusers_Account",
                table: "sysusers",
                column: "Account",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the Init schema by dropping every table it created. The tables dropped
            // first are the ones that reference others, so the order is significant.
            migrationBuilder.DropTable(
                name: "appointdocs");

            // auditlogs has no foreign keys in either direction, so its place in this sequence
            // does not matter.
            migrationBuilder.DropTable(
                name: "auditlogs");

            // cadrefamilies holds a foreign key to cadres. Dropping it removes that constraint,
            // which is one of the steps that lets cadres be dropped later.
            migrationBuilder.DropTable(
                name: "cadrefamilies");

            // cadrenotes also points to cadres and must be gone before cadres is dropped.
            migrationBuilder.DropTable(
                name: "cadrenotes");

            // cadrerelations has no foreign key, so it could be dropped at any point in this
            // sequence.
            migrationBuilder.DropTable(
                name: "cadrerelations");

            // cadreresumes is the third cadre child table with a cascading foreign key.
            migrationBuilder.DropTable(
                name: "cadreresumes");

            // Dropping a table also drops its indexes, so no DropIndex calls are needed for
            // IX_datapackages_PkgNo or any other index.
            migrationBuilder.DropTable(
                name: "datapackages");

            // No foreign keys involve dictitems.
            migrationBuilder.DropTable(
                name: "dictitems");

            // materials has only plain id columns, so dropping it does not depend on meetings,
            // cadres or depts.
            migrationBuilder.DropTable(
                name: "materials");

            // meetingcadres points to both cadres and meetings, so it has to be dropped before
            // both of them.
            migrationBuilder.DropTable(
                name: "meetingcadres");

            // packagedevices, packageitems and paddevices have no constraints between them, so
            // their order relative to each other is free.
            migrationBuilder.DropTable(
                name: "packagedevices");

            // packageitems holds a PackageId without a foreign key, so datapackages could have
            // been dropped before or after it.
            migrationBuilder.DropTable(
                name: "packageitems");

            // paddevices is not referenced by any constraint; readreceipts links to it only by
            // PadNo text.
            migrationBuilder.DropTable(
                name: "paddevices");

            // Each drop discards the rows it holds, and running Up again recreates only empty
            // tables.
            migrationBuilder.DropTable(
                name: "pwdhistories");

            // sysroles, sysuserroles and sysusers have no foreign keys, so they can be dropped in
            // any order.
            migrationBuilder.DropTable(
                name: "sysroles");

            // sysuserroles is dropped after sysroles without error, because its RoleId column
            // carries no constraint.
            migrationBuilder.DropTable(
                name: "sysuserroles");

            // sysusers goes the same way; its DeptId does not reference depts, so depts does not
            // have to wait for it.
            migrationBuilder.DropTable(
                name: "sysusers");

            // The cadres and meetings tables are dropped only after every table above. MySQL
            // refuses to drop a table that a remaining foreign key still points to, so moving
            // these earlier would stop the rollback.
            migrationBuilder.DropTable(
                name: "cadres");

            // Once meetingcadres, the only table that references meetings, is gone, meetings can
            // be dropped; its order relative to cadres does not matter.
            migrationBuilder.DropTable(
                name: "meetings");

            // The depts table goes last because cadres is dropped before it.
            migrationBuilder.DropTable(
                name: "depts");
        }
    }
}
