/*
 * Reads typed values from a form collection, treating missing or empty entries as absent, and when
 * the request body cannot be read as a form it falls back to the query string.
 */
using Microsoft.AspNetCore.Http;

namespace Melritia.Api.Compat;

/// <summary>
/// 表单取值兼容辅助；无法按表单读取时退回查询串。
/// </summary>
public static class FormCompat
{
    /// <summary>
    /// Returns null for a missing key and for an empty value, so callers never receive an empty
    /// string.
    /// </summary>
    public static string? Str(IFormCollection form, string key) =>
        form.TryGetValue(key, out var v1) && !string.IsNullOrEmpty(v1.ToString()) ? v1.ToString() : null;

    public static int Int(IFormCollection form, string key, int def = 0)
    {
        // Any non-numeric text, such as "abc", yields def rather than an exception.
        if (form.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v.ToString()) && int.TryParse(v.ToString(), out var r)) return r;
        return def;
    }

    public static int? IntOrNull(IFormCollection form, string key)
    {
        if (form.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v.ToString()) && int.TryParse(v.ToString(), out var r)) return r;
        return null;
    }

    /// <summary>
    /// Only the exact texts "1", "true" and "True" count as true; "TRUE" or "yes" return false.
    /// </summary>
    public static bool Bool(IFormCollection form, string key) =>
        form.TryGetValue(key, out var v) && (v.ToString() is "1" or "true" or "True");

    public static async Task<IFormCollection> ReadFormAsync(HttpRequest req)
    {
        IFormCollection form;
        // Any failure while reading the body is swallowed and the query string is converted
        // instead.
        try { form = await req.ReadFormAsync(); }
        catch { form = QueryCompat.ToFormCollection(req.Query); }
        return form;
    }
}
