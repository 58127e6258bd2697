/*
 * Issues short-lived image challenges and checks the answers to them. The GET handler draws a
 * 4-character code, stores it in the memory cache under "captcha:" plus a fresh id for 180
 * seconds, and returns the id with an SVG rendering of the code. The POST handler passes the id
 * and answer to Consume, which reads the cached code, deletes it and compares it with the answer.
 * Consume is public, so other code sharing the same cache can check an answer the same way.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Security.Cryptography;
using System.Text;

namespace Melritia.Api.Endpoints;

public static class CaptchaEndpoints
{
    private const string Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int Length = 4;
    private const int TtlSeconds = 180;

    public static void MapCaptchaEndpoints(this WebApplication app)
    {
        app.MapGet("/api/auth/captcha", (IMemoryCache cache) =>
        {
            var code = NewCode();
            var id = Guid.NewGuid().ToString("N");
            // The "captcha:" prefix must match the key Consume builds.
            cache.Set("captcha:" + id, code, TimeSpan.FromSeconds(TtlSeconds));

            var svg = BuildSvg(code);
            // Only the exact value "1" adds the plain code to the response.
            var debug = Environment.GetEnvironmentVariable("MELRITIA_CAPTCHA_DEBUG") == "1";
            return debug
                ? Results.Ok(new { ok = true, id, svg, code, ttl = TtlSeconds })
                : Results.Ok(new { ok = true, id, svg, ttl = TtlSeconds });
        });

        // Always answers 200; success or failure is carried in the ok field.
        app.MapPost("/api/auth/captcha/check", (CaptchaCheckReq req, IMemoryCache cache) =>
        {
            var ok = Consume(cache, req.id, req.code);
            return Results.Ok(new { ok });
        });
    }

    public static bool Consume(IMemoryCache cache, string? id, string? input)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(input)) return false;
        var key = "captcha:" + id;
        if (!cache.TryGetValue<string>(key, out var expected) || string.IsNullOrEmpty(expected)) return false;
        // The entry is removed before the comparison, so a wrong answer also uses up the id and
        // any later check with that id returns false.
        cache.Remove(key);
        // The answer is trimmed and compared ignoring case, so " ab3k " matches "AB3K".
        return string.Equals(expected, input.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string NewCode()
    {
        var sb = new StringBuilder(Length);
        for (var i = 0; i < Length; i++) sb.Append(Chars[RandomNumberGenerator.GetInt32(Chars.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// 静态 SVG 图形验证码：无外部依赖
    /// </summary>
    private static string BuildSvg(string code)
    {
        const int w = 132, h = 44;
        var rnd = RandomNumberGenerator.Create();
        // R returns a value from min up to max - 1, so R(-8, 9) yields -8 to 8.
        int R(int min, int max) { var b = new byte[4]; rnd.GetBytes(b); return min + (int)(BitConverter.ToUInt32(b, 0) % (uint)(max - min)); }
        double D(double min, double max) { return min + NextDoubleLike(rnd) * (max - min); }

        // 背景与噪点线
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' width='{w}' height='{h}' viewBox='0 0 {w} {h}'>");
        sb.Append($"<rect width='{w}' height='{h}' fill='#F6F2E9'/>");
        for (var i = 0; i < 3; i++)
        {
            var color = i % 2 == 0 ? "#D8C7A8" : "#C9B99B";
            sb.Append($"<line x1='{R(0,12)}' y1='{R(4,40)}' x2='{R(120,w)}' y2='{R(4,40)}' stroke='{color}' stroke-width='1.2'/>");
        }
        for (var i = 0; i < 26; i++)
            sb.Append($"<circle cx='{R(2,130)}' cy='{R(2,42)}' r='{D(0.6,1.4):F1}' fill='#BFAE8E' opacity='0.55'/>");

        // 每字符旋转+随机颜色+随机基线偏移
        var colors = new[] { "#8C1515", "#3A3A3A", "#7A4B12", "#1F4E79" };
        var chars = new List<string>();
        for (var i = 0; i < code.Length; i++)
        {
            // Base positions are 22, 49, 76 and 103; with ±8 jitter, glyphs start between x = 14
            // and x = 111 on the 132-wide canvas.
            var x = 22 + i * 27 + R(-8, 9);
            var y = 31 + R(-3, 4);
            var rotDeg = R(-20, 21);
            var color = colors[R(0, colors.Length)];
            var size = R(24, 29);
            chars.Add($"<text x='{x}' y='{y}' fill='{color}' font-size='{size}' font-family='Georgia,DejaVu Serif,serif' " +
                      $"font-weight='700' transform='rotate({rotDeg} {x} {y})'>{System.Security.SecurityElement.Escape(code[i].ToString())}</text>");
        }
        for (var i = 0; i < 2; i++)
        {
            var nx = R(6, 112); var ny = R(20, 38);
            // Decoy glyphs use the background fill colour #F6F2E9.
            chars.Add($"<text x='{nx}' y='{ny}' fill='#F6F2E9' font-size='{R(22,28)}' font-family='Georgia,serif'>{Chars[R(0,Chars.Length)]}</text>");
        }

        // Fisher-Yates 随机化绘制顺序
        for (var i = chars.Count - 1; i > 0; i--)
        {
            // SVG paints later elements on top, so the shuffle decides which glyphs overlap which.
            var j = R(0, i + 1);
            (chars[i], chars[j]) = (chars[j], chars[i]);
        }
        foreach (var c in chars) sb.Append(c);
        sb.Append("</svg>");
        return sb.ToString();
    }

    private static double NextDoubleLike(this RandomNumberGenerator r)
    {
        var b = new byte[4];
        r.GetBytes(b);
        // Dividing by uint.MaxValue maps the 32-bit value into [0, 1], both ends included.
        return BitConverter.ToUInt32(b, 0) / (double)uint.MaxValue;
    }

    public record CaptchaCheckReq(string id, string code);
}
