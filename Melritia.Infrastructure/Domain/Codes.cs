/*
 * String codes for meeting status, material type and meeting type, compared by exact value
 * elsewhere, as the bootstrap checks for "buwu" and "t30" do. Each array keeps the order its
 * summary gives.
 */
namespace Melritia.Domain;

/// <summary>会议状态（顺序即流转顺序，见 MeetingGuard）。</summary>
public static class MeetingStatus
{
    public static readonly string[] All = { "draft", "reviewing", "delivered", "ongoing", "registered", "archived" };

    /// <summary>已上会（会议已召开）的状态。</summary>
    public static readonly string[] Held = { "ongoing", "registered", "archived" };

    /// <summary>
    /// Unknown codes, the empty string included, come back unchanged instead of a label.
    /// </summary>
    public static string Label(string s) => s switch
    { "draft" => "筹备中", "reviewing" => "材料已审核", "delivered" => "已下发", "ongoing" => "会议召开中", "registered" => "结果已登记", "archived" => "已归档", _ => s };
}

/// <summary>材料类型（顺序即数据包清单顺序）：任免审批表 / 考察材料 / 汇报材料 / 说明材料 / 附件。</summary>
public static class MaterialType
{
    public static readonly string[] All = { "t30", "exam", "report", "note", "att" };
}

/// <summary>会议类型：部务会 / 常委会 / 书记专题会。</summary>
public static class MeetingType
{
    public static readonly string[] All = { "buwu", "changwei", "shuji" };

    /// <summary>常委会须填届次号。</summary>
    public static bool HasSessionNo(string? type) => type == "changwei";
}
