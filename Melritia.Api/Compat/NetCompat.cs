using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Melritia.Api.Compat;

/// <summary>
/// 编译兼容：提供与框架端点/服务扩展方法等价的包装，规避编译期重载冲突。
/// </summary>
public static class NetCompat
{
    /// <summary>RouteHandlerBuilder.DisableAntiforgery 的等价实现。</summary>
    public static RouteHandlerBuilder NoAntiforgery(this RouteHandlerBuilder builder)
        => global::Microsoft.AspNetCore.Builder.RoutingEndpointConventionBuilderExtensions.DisableAntiforgery(builder);

    /// <summary>ConfigureHttpJsonOptions 的等价实现。</summary>
    public static IServiceCollection ConfigureHttpJson(this IServiceCollection services, Action<JsonOptions> configure)
        => global::Microsoft.Extensions.DependencyInjection.HttpJsonServiceExtensions.ConfigureHttpJsonOptions(services, configure);
}
