/*
 * Declares two timestamp format strings for AdminEndpoints.
 */
namespace Melritia.Api.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Minute precision; seconds omitted.
    /// </summary>
    private const string DateFmt = "yyyy-MM-dd HH:mm";
    /// <summary>
    /// Same layout, plus seconds.
    /// </summary>
    private const string TimeFmt = "yyyy-MM-dd HH:mm:ss";
}
