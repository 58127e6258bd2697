/*
 * Builds the Entity Framework Core model for the cadre management MySQL database. Each entity is
 * exposed as a DbSet, and OnModelCreating then works through the model in two steps. It first
 * lowercases every table name already in the model, then configures each entity's string lengths,
 * required flags, indexes and delete rules. The provider and connection come only from the
 * injected options. ApplyMySqlConventions repeats the same lowercasing loop as a static helper for
 * any ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;
using Melritia.Domain.Entities;

namespace Melritia.Infrastructure;

/// <summary>
/// 干部管理信息系统统一上下文（MySQL，
/// 用 Pomelo.EntityFrameworkCore.MySql 驱动）。
/// </summary>
public class MelritiaDbContext : DbContext
{
    /// <summary>
    /// The options carry the database provider and connection string and are passed straight to the
    /// base DbContext.
    /// </summary>
    public MelritiaDbContext(DbContextOptions<MelritiaDbContext> options) : base(options) { }
    #region DB Sets

    /// <summary>部门编码表。</summary>
    public DbSet<Dept> Depts => Set<Dept>();
    /// <summary>检查会议（T_HR_MEETING）。</summary>
    public DbSet<Meeting> Meetings => Set<Meeting>();
    /// <summary>干部（F_HR_CADRE）。</summary>
    public DbSet<Cadre> Cadres => Set<Cadre>();
    /// <summary>干部简历（F_HR_CADRE_RESUME）。</summary>
    public DbSet<CadreResume> CadreResumes => Set<CadreResume>();
    /// <summary>干部家庭成员（F_HR_CADRE_FAMILY）。</summary>
    public DbSet<CadreFamily> CadreFamilies => Set<CadreFamily>();
    /// <summary>核实备忘。</summary>
    public DbSet<CadreNote> CadreNotes => Set<CadreNote>();
    /// <summary>关系链（F_HR_CADRE_RELATION）。</summary>
    public DbSet<CadreRelation> CadreRelations => Set<CadreRelation>();
    /// <summary>会议人选（T_HR_MEETING_CADRE）。</summary>
    public DbSet<MeetingCadre> MeetingCadres => Set<MeetingCadre>();
    /// <summary>材料（T_HR_MEETING_MATERIAL）。</summary>
    public DbSet<Material> Materials => Set<Material>();
    /// <summary>审批表（T_HR_MEETING_APPOINT_DOC）。</summary>
    public DbSet<AppointDoc> AppointDocs => Set<AppointDoc>();
    /// <summary>任免表分干部明细（T_HR_MEETING_APPOINT_DOC_CADRE）。</summary>
    public DbSet<AppointDocCadre> AppointDocCadres => Set<AppointDocCadre>();
    /// <summary>下发包（T_HR_DATA_PACKAGE_IN）。</summary>
    public DbSet<DataPackage> DataPackages => Set<DataPackage>();
    /// <summary>包含材料（T_HR_DATA_PACKAGE_IN_MATERIAL）。</summary>
    public DbSet<PackageItem> PackageItems => Set<PackageItem>();
    /// <summary>下发设备（T_HR_DATA_PACKAGE_IN_PAD）。</summary>
    public DbSet<PackageDevice> PackageDevices => Set<PackageDevice>();
    /// <summary>移动终端。</summary>
    public DbSet<PadDevice> PadDevices => Set<PadDevice>();
    /// <summary>用户。</summary>
    public DbSet<SysUser> SysUsers => Set<SysUser>();
    /// <summary>角色。</summary>
    public DbSet<SysRole> SysRoles => Set<SysRole>();
    /// <summary>用户角色。</summary>
    public DbSet<SysUserRole> SysUserRoles => Set<SysUserRole>();
    /// <summary>密码历史。</summary>
    public DbSet<PwdHistory> PwdHistories => Set<PwdHistory>();
    /// <summary>审计日志。</summary>
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    /// <summary>数据字典。</summary>
    public DbSet<DictItem> DictItems => Set<DictItem>();
    /// <summary>系统参数配置。</summary>
    public DbSet<SysConfig> SysConfigs => Set<SysConfig>();
    /// <summary>阅知回执。</summary>
    public DbSet<ReadReceipt> ReadReceipts => Set<ReadReceipt>();
    #endregion

    /// <summary>
    /// Table names are lowercased before any entity is configured; the b.Entity blocks below set no
    /// table names, so the lowercase names set here are the ones that reach the model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // Only entity types already in the model are visited: those discovered by convention,
        // which includes every type exposed as a DbSet property above. A type added to the model
        // later in this method would keep its original casing.
        foreach (var entity in b.Model.GetEntityTypes())
        {
            var tableName = entity.GetTableName();
            // GetTableName returns null for an entity type that is not mapped to a table, so such
            // types are skipped. A mapped name such as "CadreResumes" becomes "cadreresumes".
            if (tableName != null)
            {
                entity.SetTableName(tableName.ToLowerInvariant());
            }
        }

        // With the MySQL provider, HasMaxLength turns a string column into varchar(n); a string
        // without it gets an unbounded text type. Every string column indexed in this method has a
        // length, which MySQL needs to index the whole value. Code is unique, so saving a second
        // department with the same code fails at SaveChanges.
        b.Entity<Dept>(e =>
        {
            e.Property(x => x.Code).HasMaxLength(32).IsRequired();
            e.Property(x => x.Name).HasMaxLength(64).IsRequired();
            e.Property(x => x.Duty).HasMaxLength(255);
            e.Property(x => x.Leader).HasMaxLength(32);
            e.HasIndex(x => x.Code).IsUnique();
        });

        b.Entity<Meeting>(e =>
        {
            e.Property(x => x.Type).HasMaxLength(16).IsRequired();
            e.Property(x => x.Name).HasMaxLength(128).IsRequired();
            e.Property(x => x.Place).HasMaxLength(128);
            e.Property(x => x.Host).HasMaxLength(32);
            e.Property(x => x.Secret).HasMaxLength(16);
            e.Property(x => x.SecretStars).HasMaxLength(8);
            e.Property(x => x.PwdLevel).HasMaxLength(16);
            e.Property(x => x.Status).HasMaxLength(16);
            e.Property(x => x.Remark).HasMaxLength(500);
            e.Property(x => x.BatchNo).HasMaxLength(32);
            // A composite index serves queries on Type alone or on Type plus SessionNo, but not on
            // SessionNo alone.
            e.HasIndex(x => new { x.Type, x.SessionNo });
            e.HasIndex(x => x.BatchNo);
        });

        b.Entity<Cadre>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(32).IsRequired();
            e.Property(x => x.Sex).HasMaxLength(4);
            // Birth, PartyDate and WorkDate are stored as text of up to 16 characters, so the
            // database compares and sorts them as strings, not as dates.
            e.Property(x => x.Birth).HasMaxLength(16);
            e.Property(x => x.Nation).HasMaxLength(16);
            e.Property(x => x.NativePlace).HasMaxLength(64);
            e.Property(x => x.BirthPlace).HasMaxLength(64);
            e.Property(x => x.PartyDate).HasMaxLength(16);
            e.Property(x => x.WorkDate).HasMaxLength(16);
            e.Property(x => x.Health).HasMaxLength(32);
            e.Property(x => x.TechPost).HasMaxLength(64);
            e.Property(x => x.Expertise).HasMaxLength(255);
            e.Property(x => x.EduFullSchool).HasMaxLength(128);
            e.Property(x => x.EduFullMajor).HasMaxLength(128);
            e.Property(x => x.EduFullLevel).HasMaxLength(32);
            e.Property(x => x.EduFullDegree).HasMaxLength(32);
            e.Property(x => x.EduInSchool).HasMaxLength(128);
            e.Property(x => x.EduInMajor).HasMaxLength(128);
            e.Property(x => x.EduInLevel).HasMaxLength(32);
            e.Property(x => x.EduInDegree).HasMaxLength(32);
            e.Property(x => x.CurrentPost).HasMaxLength(255);
            e.Property(x => x.ProposedPost).HasMaxLength(255);
            e.Property(x => x.DismissPost).HasMaxLength(255);
            e.Property(x => x.Rewards).HasMaxLength(1000);
            e.Property(x => x.Exams).HasMaxLength(255);
            e.Property(x => x.AppointReason).HasMaxLength(1000);
            e.Property(x => x.Kw).HasMaxLength(255);
            e.Property(x => x.Perf).HasMaxLength(2000);
            e.Property(x => x.Care).HasMaxLength(2000);
            e.Property(x => x.Suggest).HasMaxLength(1000);
            e.Property(x => x.PhotoPath).HasMaxLength(255);
            e.HasIndex(x => new { x.DeptId, x.Name });
            // Restrict means a department still referenced by any cadre cannot be deleted; the
            // delete fails instead of removing or orphaning those cadres. Neither side has a
            // navigation property.
            e.HasOne<Dept>().WithMany().HasForeignKey(x => x.DeptId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<CadreResume>(e =>
        {
            e.Property(x => x.Period).HasMaxLength(64);
            e.Property(x => x.Content).HasMaxLength(500).IsRequired();
            // The (CadreId, Sort) index covers reading one cadre's resume lines in Sort order.
            e.HasIndex(x => new { x.CadreId, x.Sort });
            // Cascade deletes a cadre's resume rows together with the cadre; the family and note
            // relationships below use the same rule.
            e.HasOne(x => x.Cadre).WithMany(c => c.Resumes).HasForeignKey(x => x.CadreId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<CadreFamily>(e =>
        {
            e.Property(x => x.Relation).HasMaxLength(16);
            e.Property(x => x.Name).HasMaxLength(32);
            e.Property(x => x.Age).HasMaxLength(8);
            e.Property(x => x.Political).HasMaxLength(16);
            e.Property(x => x.WorkUnit).HasMaxLength(255);
            e.HasIndex(x => new { x.CadreId, x.Sort });
            e.HasOne(x => x.Cadre).WithMany(c => c.Families).HasForeignKey(x => x.CadreId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<CadreNote>(e =>
        {
            e.Property(x => x.FieldName).HasMaxLength(64);
            e.Property(x => x.Content).HasMaxLength(1000).IsRequired();
            e.Property(x => x.Source).HasMaxLength(16);
            e.Property(x => x.Author).HasMaxLength(32);
            // Notes are indexed by cadre and then meeting. No relationship to the meeting is
            // configured here, so MeetingId gets no foreign key from this method.
            e.HasIndex(x => new { x.CadreId, x.MeetingId });
            e.HasOne(x => x.Cadre).WithMany(c => c.Notes).HasForeignKey(x => x.CadreId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<CadreRelation>(e =>
        {
            e.Property(x => x.RelatedName).HasMaxLength(32);
            e.Property(x => x.Relation).HasMaxLength(16);
            e.Property(x => x.RelatedPost).HasMaxLength(255);
            // Only an index on CadreId is set; this method configures no relationship for
            // CadreRelation.
            e.HasIndex(x => x.CadreId);
        });

        b.Entity<MeetingCadre>(e =>
        {
            e.Property(x => x.IssueNo).HasMaxLength(32);
            e.Property(x => x.Result).HasMaxLength(16);
            e.Property(x => x.Vote).HasMaxLength(16);
            e.Property(x => x.Remark).HasMaxLength(500);
            // A cadre can appear at most once in a meeting, and a duplicate pair fails at
            // SaveChanges. The SortNo index below is not unique, so two candidates may share a
            // sort number.
            e.HasIndex(x => new { x.MeetingId, x.CadreId }).IsUnique();
            e.HasIndex(x => new { x.MeetingId, x.SortNo });
            e.HasOne(x => x.Meeting).WithMany(m => m.Cadres).HasForeignKey(x => x.MeetingId).OnDelete(DeleteBehavior.Cascade);
            // Deleting either the meeting or the cadre removes the linking row through two
            // separate cascade paths.
            e.HasOne(x => x.Cadre).WithMany().HasForeignKey(x => x.CadreId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<Material>(e =>
        {
            e.Property(x => x.Type).HasMaxLength(16).IsRequired();
            e.Property(x => x.Title).HasMaxLength(255);
            e.Property(x => x.FileName).HasMaxLength(255);
            e.Property(x => x.FilePath).HasMaxLength(500);
            e.Property(x => x.Version).HasMaxLength(16);
            e.Property(x => x.UploadedBy).HasMaxLength(32);
            e.Property(x => x.Status).HasMaxLength(16);
            // A meeting can hold only one material of each type per cadre. Inserting a second row
            // with the same three values fails, so a newer version has to replace the existing
            // row.
            e.HasIndex(x => new { x.MeetingId, x.Type, x.CadreId }).IsUnique();
            e.HasIndex(x => new { x.MeetingId, x.DeptId });
        });

        b.Entity<AppointDoc>(e =>
        {
            e.Property(x => x.DocNo).HasMaxLength(64);
            e.Property(x => x.Title).HasMaxLength(255);
            e.Property(x => x.FilePath).HasMaxLength(500);
            e.Property(x => x.Version).HasMaxLength(16);
            e.Property(x => x.UploadedBy).HasMaxLength(32);
            e.Property(x => x.Status).HasMaxLength(16);
            // A meeting can hold at most one approval document per department.
            e.HasIndex(x => new { x.MeetingId, x.DeptId }).IsUnique();
        });

        b.Entity<DataPackage>(e =>
        {
            e.Property(x => x.PkgNo).HasMaxLength(32).IsRequired();
            e.Property(x => x.Encrypt).HasMaxLength(16);
            e.Property(x => x.PwdHash).HasMaxLength(128);
            e.Property(x => x.ClearPolicy).HasMaxLength(16);
            e.Property(x => x.Watermark).HasMaxLength(128);
            e.Property(x => x.FontLevel).HasMaxLength(8);
            e.Property(x => x.SwitchesJson).HasMaxLength(1000);
            e.Property(x => x.Status).HasMaxLength(16);
            e.Property(x => x.FilePath).HasMaxLength(500);
            e.Property(x => x.CreatedBy).HasMaxLength(32);
            // Package numbers are unique across all packages; MeetingId is indexed separately so a
            // meeting's packages can be listed.
            e.HasIndex(x => x.PkgNo).IsUnique();
            e.HasIndex(x => x.MeetingId);
        });

        b.Entity<PackageItem>(e =>
        {
            e.Property(x => x.MaterialType).HasMaxLength(16).IsRequired();
            // Each material type can appear at most once within a package.
            e.HasIndex(x => new { x.PackageId, x.MaterialType }).IsUnique();
        });

        b.Entity<PackageDevice>(e =>
        {
            // Each pad can be attached to a given package only once.
            e.HasIndex(x => new { x.PackageId, x.PadId }).IsUnique();
        });

        b.Entity<PadDevice>(e =>
        {
            e.Property(x => x.PadNo).HasMaxLength(32).IsRequired();
            e.Property(x => x.Model).HasMaxLength(64);
            e.Property(x => x.OwnerLabel).HasMaxLength(32);
            e.HasIndex(x => x.PadNo).IsUnique();
        });

        // ---- 下列实体补全字符长度/必填/唯一/索引 ----
        b.Entity<SysUser>(e =>
        {
            e.Property(x => x.Account).HasMaxLength(32).IsRequired();
            e.Property(x => x.RealName).HasMaxLength(32).IsRequired();
            e.Property(x => x.Phone).HasMaxLength(20);
            e.Property(x => x.DataScope).HasMaxLength(32);
            e.Property(x => x.PwdHash).HasMaxLength(128);
            e.Property(x => x.PwdSalt).HasMaxLength(64);
            // Account is unique and limited to 32 characters; the hash and salt columns hold 128
            // and 64 characters.
            e.HasIndex(x => x.Account).IsUnique();
        });

        b.Entity<SysRole>(e =>
        {
            e.Property(x => x.Code).HasMaxLength(32).IsRequired();
            e.Property(x => x.Name).HasMaxLength(32).IsRequired();
            e.Property(x => x.Perms).HasMaxLength(1000);
            e.HasIndex(x => x.Code).IsUnique();
        });

        b.Entity<SysUserRole>(e =>
        {
            // The unique pair keeps the same role from being assigned to the same user twice.
            e.HasIndex(x => new { x.UserId, x.RoleId }).IsUnique();
        });

        b.Entity<PwdHistory>(e =>
        {
            e.Property(x => x.PwdHash).HasMaxLength(128).IsRequired();
            // Indexed by user and then change time, so one user's earlier hashes can be read in
            // time order.
            e.HasIndex(x => new { x.UserId, x.ChangedAt });
        });

        b.Entity<AuditLog>(e =>
        {
            e.Property(x => x.UserName).HasMaxLength(32);
            e.Property(x => x.Role).HasMaxLength(32);
            e.Property(x => x.Action).HasMaxLength(32).IsRequired();
            e.Property(x => x.Target).HasMaxLength(255);
            e.Property(x => x.Detail).HasMaxLength(1000);
            e.Property(x => x.Ip).HasMaxLength(64);
            e.Property(x => x.Device).HasMaxLength(32);
            // At supports time-range scans over all entries. The two composite indexes support
            // filtering by action or by user name first and then by time.
            e.HasIndex(x => x.At);
            e.HasIndex(x => new { x.Action, x.At });
            e.HasIndex(x => new { x.UserName, x.At });
        });

        b.Entity<DictItem>(e =>
        {
            e.Property(x => x.Type).HasMaxLength(32).IsRequired();
            e.Property(x => x.Code).HasMaxLength(32).IsRequired();
            e.Property(x => x.Label).HasMaxLength(64).IsRequired();
            // Codes are unique only within a dictionary type, so the same code may appear under
            // two different types.
            e.HasIndex(x => new { x.Type, x.Code }).IsUnique();
        });

        b.Entity<SysConfig>(e =>
        {
            e.Property(x => x.ConfigKey).HasMaxLength(64).IsRequired();
            e.Property(x => x.ConfigValue).HasMaxLength(512);
            e.Property(x => x.Remark).HasMaxLength(200);
            e.Property(x => x.UpdatedBy).HasMaxLength(32);
            // Each configuration key can exist only once.
            e.HasIndex(x => x.ConfigKey).IsUnique();
        });

        b.Entity<ReadReceipt>(e =>
        {
            e.Property(x => x.MaterialType).HasMaxLength(16).IsRequired();
            e.Property(x => x.PadNo).HasMaxLength(32).IsRequired();
            e.Property(x => x.ImportedBy).HasMaxLength(32);
            // Allows one receipt per meeting, cadre, material type and pad; importing the same
            // combination again fails at SaveChanges.
            e.HasIndex(x => new { x.MeetingId, x.CadreId, x.MaterialType, x.PadNo }).IsUnique();
            e.HasIndex(x => x.MeetingId);
        });

    }

    /// <summary>
    /// 对 MySQL 方言应用约定：把所有实体的表名统一为小写。
    /// </summary>
    public static void ApplyMySqlConventions(ModelBuilder b)
    {
        // This runs the same loop as the start of OnModelCreating. It only lowercases the entity
        // types present in the builder at the moment of the call, so the result depends on when a
        // caller invokes it.
        foreach (var entity in b.Model.GetEntityTypes())
        {
            var tableName = entity.GetTableName();
            if (tableName != null)
            {
                entity.SetTableName(tableName.ToLowerInvariant());
            }
        }
    }
}
