/*
 * Plain entity classes for the EF Core context: departments, meetings and their rosters, cadre
 * records with resume, family and note rows, uploaded materials and appointment documents, data
 * packages bound to pad devices, users and roles, audit logs, dictionary items, settings and read
 * receipts. Links between them are int id columns, and only some classes carry navigation
 * properties. Flags such as Enabled and IsDeleted are ints, which the bootstrap queries test
 * against 1 and 0, and fields such as Type and Status hold the codes from the Codes classes.
 */
namespace Melritia.Domain.Entities;

// 表结构见 MelritiaDbContext（长度、必填、索引都在那里配置）。

public class Dept
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Duty { get; set; }
    public string? Leader { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// Bootstrap counts only departments with Enabled == 1 when it works out how many appointment
    /// documents a buwu meeting still needs.
    /// </summary>
    public int Enabled { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A meeting's Type decides the appointment document rule in the bootstrap, and its Status holds
/// one of the MeetingStatus codes.
/// </summary>
public class Meeting
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    /// <summary>
    /// Filled for meeting types where MeetingType.HasSessionNo is true.
    /// </summary>
    public int? SessionNo { get; set; }
    public string Name { get; set; } = "";
    public DateTime? HeldAt { get; set; }
    public string? Place { get; set; }
    public string? Host { get; set; }
    public string? Secret { get; set; }
    public string? SecretStars { get; set; }
    public string? PwdLevel { get; set; }
    public string Status { get; set; } = "";
    public string? Remark { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// Soft-delete flag; the bootstrap picks and shows only meetings with 0.
    /// </summary>
    public int IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Roster rows through MeetingCadre, which also holds each cadre's order and decision fields.
    /// </summary>
    public ICollection<MeetingCadre> Cadres { get; set; } = new List<MeetingCadre>();
}

/// <summary>
/// Dates such as Birth, PartyDate and WorkDate are kept as free strings, not DateTime.
/// </summary>
public class Cadre
{
    public int Id { get; set; }
    public int? DeptId { get; set; }
    public string Name { get; set; } = "";
    public string? IdCard { get; set; }
    public string? Sex { get; set; }
    public string? Birth { get; set; }
    public string? Nation { get; set; }
    public string? NativePlace { get; set; }
    public string? BirthPlace { get; set; }
    public string? PartyDate { get; set; }
    public string? WorkDate { get; set; }
    public string? Health { get; set; }
    public string? TechPost { get; set; }
    public string? Expertise { get; set; }
    public string? EduFullSchool { get; set; }
    public string? EduFullMajor { get; set; }
    public string? EduFullLevel { get; set; }
    public string? EduFullDegree { get; set; }
    public string? EduInSchool { get; set; }
    public string? EduInMajor { get; set; }
    public string? EduInLevel { get; set; }
    public string? EduInDegree { get; set; }
    public string? CurrentPost { get; set; }
    public string? ProposedPost { get; set; }
    public string? DismissPost { get; set; }
    public string? Rewards { get; set; }
    public string? Exams { get; set; }
    public string? AppointReason { get; set; }
    public string? Kw { get; set; }
    public string? Perf { get; set; }
    public string? Care { get; set; }
    public string? Suggest { get; set; }
    public string? PhotoPath { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Child rows are linked by CadreId; resume and family rows carry Sort, while notes carry a
    /// creation time and an optional MeetingId.
    /// </summary>
    public ICollection<CadreResume> Resumes { get; set; } = new List<CadreResume>();
    public ICollection<CadreFamily> Families { get; set; } = new List<CadreFamily>();
    public ICollection<CadreNote> Notes { get; set; } = new List<CadreNote>();
}

public class CadreResume
{
    public int Id { get; set; }
    public int CadreId { get; set; }
    public int Sort { get; set; }
    public string? Period { get; set; }
    public string Content { get; set; } = "";
    public Cadre? Cadre { get; set; }
}

public class CadreFamily
{
    public int Id { get; set; }
    public int CadreId { get; set; }
    public int Sort { get; set; }
    public string? Relation { get; set; }
    public string? Name { get; set; }
    public string? Age { get; set; }
    public string? Political { get; set; }
    public string? WorkUnit { get; set; }
    public Cadre? Cadre { get; set; }
}

public class CadreNote
{
    public int Id { get; set; }
    public int CadreId { get; set; }
    /// <summary>
    /// Null for notes not tied to a meeting.
    /// </summary>
    public int? MeetingId { get; set; }
    public string? FieldName { get; set; }
    public string Content { get; set; } = "";
    public string? Source { get; set; }
    public string? Author { get; set; }
    public DateTime CreatedAt { get; set; }
    public Cadre? Cadre { get; set; }
}

/// <summary>
/// Linked by CadreId only, with no navigation property; the bootstrap counts all rows whatever the
/// cadre.
/// </summary>
public class CadreRelation
{
    public int Id { get; set; }
    public int CadreId { get; set; }
    public string? RelatedName { get; set; }
    public string? Relation { get; set; }
    public string? RelatedPost { get; set; }
}

/// <summary>
/// Join row that places a cadre on a meeting's roster; the bootstrap orders the roster by SortNo.
/// </summary>
public class MeetingCadre
{
    public int Id { get; set; }
    public int MeetingId { get; set; }
    public int CadreId { get; set; }
    public int? SortNo { get; set; }
    public string? IssueNo { get; set; }
    public string? Result { get; set; }
    public string? Vote { get; set; }
    public string? Remark { get; set; }
    public DateTime? DecidedAt { get; set; }
    /// <summary>
    /// Declared non-null with null!, relying on EF Core to load them; the bootstrap reads
    /// Cadre.Name through a query projection.
    /// </summary>
    public Meeting Meeting { get; set; } = null!;
    public Cadre Cadre { get; set; } = null!;
}

/// <summary>
/// The bootstrap uses only rows with a CadreId, a Type in its required list, IsDeleted 0 and a
/// FilePath.
/// </summary>
public class Material
{
    public int Id { get; set; }
    public int MeetingId { get; set; }
    public int? CadreId { get; set; }
    public int? DeptId { get; set; }
    public string Type { get; set; } = "";
    public string? Title { get; set; }
    public string? FileName { get; set; }
    /// <summary>
    /// Relative to the App_Data folder under the content root, as the bootstrap's existence check
    /// resolves it.
    /// </summary>
    public string? FilePath { get; set; }
    public long FileSize { get; set; }
    public int Pages { get; set; }
    public string? Version { get; set; }
    public string? UploadedBy { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? Status { get; set; }
    public int Seq { get; set; }
    public DateTime CreatedAt { get; set; }
    public int IsDeleted { get; set; }
    public string? PrevStatus { get; set; }
    public string? TrashPath { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// For buwu meetings the bootstrap expects one non-deleted row per enabled department, matched
/// through DeptId.
/// </summary>
public class AppointDoc
{
    public int Id { get; set; }
    public int MeetingId { get; set; }
    public int? DeptId { get; set; }
    public string? DocNo { get; set; }
    public string? Title { get; set; }
    public int Persons { get; set; }
    public int Pages { get; set; }
    public long FileSize { get; set; }
    public string? FilePath { get; set; }
    public string? Version { get; set; }
    public string? UploadedBy { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? Status { get; set; }
    public int IsDeleted { get; set; }
    /// <summary>
    /// For rows already deleted when the column was added, the migration fills this from
    /// UploadedAt.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Join row between an appointment document (DocId) and a cadre, with a Sort position.
/// </summary>
public class AppointDocCadre
{
    public int Id { get; set; }
    public int DocId { get; set; }
    public int CadreId { get; set; }
    public int Sort { get; set; }
}

/// <summary>
/// The bootstrap skips rows whose Status is "destroyed" or whose FilePath is null.
/// </summary>
public class DataPackage
{
    public int Id { get; set; }
    public int MeetingId { get; set; }
    public string PkgNo { get; set; } = "";
    public string? Encrypt { get; set; }
    public string? PwdHash { get; set; }
    public DateTime? ExpireAt { get; set; }
    public string? ClearPolicy { get; set; }
    public string? Watermark { get; set; }
    public string? FontLevel { get; set; }
    public int AllowFontChange { get; set; }
    public string? SwitchesJson { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Relative to the content root with '/' separators; the bootstrap converts them before
    /// checking that the file exists.
    /// </summary>
    public string? FilePath { get; set; }
    public long FileSize { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DownloadedAt { get; set; }
}

/// <summary>
/// Per-package setting for one material type, with Enabled and Sort.
/// </summary>
public class PackageItem
{
    public int Id { get; set; }
    public int PackageId { get; set; }
    public string MaterialType { get; set; } = "";
    public int Enabled { get; set; }
    public int Sort { get; set; }
}

/// <summary>
/// Binds a package to a pad; the bootstrap counts these rows for the chosen package.
/// </summary>
public class PackageDevice
{
    public int Id { get; set; }
    public int PackageId { get; set; }
    public int PadId { get; set; }
}

/// <summary>
/// The bootstrap counts all pads to derive the unbound number.
/// </summary>
public class PadDevice
{
    public int Id { get; set; }
    public string PadNo { get; set; } = "";
    public string? Model { get; set; }
    public string? OwnerLabel { get; set; }
}

/// <summary>
/// Roles attach through SysUserRole rows, not through a field on this class.
/// </summary>
public class SysUser
{
    public int Id { get; set; }
    public string Account { get; set; } = "";
    public string RealName { get; set; } = "";
    public string? Phone { get; set; }
    public int? DeptId { get; set; }
    public string? DataScope { get; set; }
    public string PwdHash { get; set; } = "";
    public string? PwdSalt { get; set; }
    public DateTime? PwdUpdatedAt { get; set; }
    public int Enabled { get; set; }
    public int FailCount { get; set; }
    public DateTime? LockedUntil { get; set; }
    public int TokenVersion { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class SysRole
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Perms { get; set; }
    public int Sort { get; set; }
}

public class SysUserRole
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int RoleId { get; set; }
}

/// <summary>
/// Earlier password hashes of a user, each with the time it was changed.
/// </summary>
public class PwdHistory
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string PwdHash { get; set; } = "";
    public DateTime ChangedAt { get; set; }
}

/// <summary>
/// ParseAuditMeta reads Detail as space-separated key=value tokens, and the bootstrap matches
/// Target against cadre names.
/// </summary>
public class AuditLog
{
    public int Id { get; set; }
    public DateTime At { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public string? Role { get; set; }
    public string Action { get; set; } = "";
    public string? Target { get; set; }
    public string? Detail { get; set; }
    public string? Ip { get; set; }
    public string? Device { get; set; }
    /// <summary>
    /// Defaults to 1, so a new row counts as successful unless set otherwise.
    /// </summary>
    public int Success { get; set; } = 1;
}

/// <summary>
/// Coded label within a Type group, with Enabled and Sort.
/// </summary>
public class DictItem
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public int Enabled { get; set; }
    public int Sort { get; set; }
}

public class SysConfig
{
    public int Id { get; set; }
    public string ConfigKey { get; set; } = "";
    public string? ConfigValue { get; set; }
    public string? Remark { get; set; }
    public int IsSecret { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// One read of a cadre's material on a pad; one cadre can have several rows, and the bootstrap
/// counts distinct cadres.
/// </summary>
public class ReadReceipt
{
    public int Id { get; set; }
    public int MeetingId { get; set; }
    public int CadreId { get; set; }
    public string MaterialType { get; set; } = "";
    public string PadNo { get; set; } = "";
    public DateTime ReadAt { get; set; }
    public DateTime ImportedAt { get; set; }
    public string? ImportedBy { get; set; }
}
