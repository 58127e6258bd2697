/*
 * Copies every query-string key and its values into a new form collection, for code that reads
 * forms.
 */
using Microsoft.AspNetCore.Http;

namespace Melritia.Api.Compat;

/// <summary>查询串 → 表单集合（FormCompat 读不到表单时退回查询串）。</summary>
public static class QueryCompat
{
    public static IFormCollection ToFormCollection(IQueryCollection query) =>
        new FormCollection(query.ToDictionary(kv => kv.Key, kv => kv.Value));
}
