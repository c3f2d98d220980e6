using Microsoft.Extensions.Options;
using ObsaDex.Application.Contracts.ApiKey;

namespace ObsaDex.Middleware;

/// <summary>
/// Xác thực API Key cho các request.
/// </summary>
public class ApiKeyMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ApiKeyConfig _config;

    public ApiKeyMiddleware(RequestDelegate next, IOptions<ApiKeyConfig> config)
    {
        _next = next;
        _config = config.Value;
    }

    /// <summary>
    /// Order matters: disabled or empty key configuration opens every route, then the public
    /// prefixes are passed through before any key check.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        // Bỏ qua nếu API Key không bật hoặc không có key nào
        if (!_config.Enabled || _config.Keys == null || _config.Keys.Count == 0)
        {
            await _next(context);
            return;
        }

        // Bỏ qua Chat (browser không gửi API key).
        if (context.Request.Path.StartsWithSegments("/api/Chat", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // Cho phép lấy danh sách tỉnh/quận/phường phục vụ trang khách hàng.
        if (context.Request.Path.StartsWithSegments("/api/VietnamAddresses", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // Bỏ qua Media (không gửi API key).
        if (context.Request.Path.StartsWithSegments("/api/Media", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // Key comparison uses the collection's own Contains, so its comparer decides case
        // sensitivity; a blank header is rejected before lookup.
        if (context.Request.Headers.TryGetValue(_config.HeaderName, out var clientKey)
            && !string.IsNullOrWhiteSpace(clientKey)
            && _config.Keys.Contains(clientKey))
        {
            await _next(context);
            return;
        }

        // Responds 401 with a JSON message and does not call the rest of the pipeline.
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { message = "API Key không hợp lệ hoặc thiếu." });
    }
}
