/*
 * Enforces the meeting status lifecycle on the server side. CheckWritable blocks material and vote
 * writes unless the status is one of four early states. CanTransition allows only single-step
 * moves along an adjacency table. TransitionDenied builds the rejection text, listing the legal
 * next states from AllowedNext as display labels.
 */
using Melritia.Domain;
using Melritia.Domain.Entities;

namespace Melritia.Api.Auth;

/// <summary>
/// 会议状态流转守卫：后端强制执行「归档后不可写」
/// </summary>
public static class MeetingGuard
{
    /// <summary>
    /// "registered" and "archived" are left out on purpose: each gets its own message in
    /// CheckWritable, and any unlisted status falls to the generic message.
    /// </summary>
    private static readonly string[] Writable = { "draft", "reviewing", "delivered", "ongoing" };

    /// <summary>允许流转的邻接表。</summary>
    private static readonly Dictionary<string, string[]> Transitions = new()
    {
        ["draft"] = new[] { "reviewing" },
        ["reviewing"] = new[] { "draft", "delivered" },
        ["delivered"] = new[] { "reviewing", "ongoing" },
        ["ongoing"] = new[] { "delivered", "registered" },
        ["registered"] = new[] { "ongoing", "archived" },
        ["archived"] = new[] { "registered" },
    };

    /// <summary>材料/表决写入前必须可写；可写时返回 null，否则返回拒绝原因。</summary>
    public static string? CheckWritable(Meeting m)
    {
        // The match is ordinal and case-sensitive, so "Draft" is not writable.
        if (Writable.Contains(m.Status)) return null;
        return m.Status switch
        {
            "registered" => "会议结果已登记，材料与表决不允许再修改（如需修改请先将状态撤回为「会议召开中」）",
            "archived" => "会议已归档，不允许修改（如需修改请先「撤回归档」）",
            _ => $"会议当前状态（{MeetingStatus.Label(m.Status)}）不允许修改",
        };
    }

    /// <summary>是否允许把当前状态 from 变更为 to（仅相邻状态）。</summary>
    public static bool CanTransition(string from, string to)
        => !string.Equals(from, to, StringComparison.Ordinal) && Transitions.TryGetValue(from, out var nxt) && nxt.Contains(to);

    /// <summary>列出从 from 可一步到达的状态。</summary>
    public static string[] AllowedNext(string from)
        => Transitions.TryGetValue(from, out var nxt) ? nxt : Array.Empty<string>();

    /// <summary>拒绝理由（会被返回给前端展示）。</summary>
    public static string TransitionDenied(string from, string to)
        => $"不能从「{MeetingStatus.Label(from)}」直接变更为「{MeetingStatus.Label(to)}」"
         + $"（允许的下一步：{string.Join("、", AllowedNext(from).Select(MeetingStatus.Label))}）";
}
