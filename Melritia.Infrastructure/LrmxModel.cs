/*
 * Field-only containers for one registration-form person, their resume entries and their family
 * members. They carry no logic, and fields stay null until a caller sets them.
 */
namespace Melritia.Infrastructure;

/// <summary>
/// 领导干部登记表数据模型，与软件的数据格式接口一一对应。
/// </summary>
public class LrmxPerson
{
    public string? Name, Sex, Birth, Nation, NativePlace, BirthPlace, PartyDate, WorkDate;
    public string? Health, TechPost, Expertise, CurrentPost, ProposedPost, DismissPost;
    public string? EduFullLevel, EduFullDegree, EduFullSchool, EduFullDegreeSchool;
    public string? EduInLevel, EduInDegree, EduInSchool, EduInDegreeSchool;
    /// <summary>
    /// Both lists start out empty, so callers can add items without a null check.
    /// </summary>
    public List<LrmxResume> Resumes = new();          // 学习（工作）简历
    public List<LrmxFamily> Family = new();           // 家庭成员
    public string? Rewards, Exams, AppointReason;              // 奖惩 / 考核 / 任免理由
    public string? ReportDept, FillDate, Filler, IdCard, Version;
    public byte[]? Photo; public string? PhotoExt;
}
/// <summary>
/// Period and Content default to empty strings instead of null.
/// </summary>
public class LrmxResume { public int Sort; public string Period = "", Content = ""; }
public class LrmxFamily
{
    public int Sort; public string? Relation, Name, Birth, Political, WorkUnit;
}
