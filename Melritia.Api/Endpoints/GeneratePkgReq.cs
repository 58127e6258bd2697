namespace Melritia.Api.Endpoints;

// ── DTO ────────────────────────────────────────────────────────────
public record GeneratePkgReq(int meetingId, List<string>? matOrder, string expireAt, List<string> padNos, string encrypt, string clearPolicy, string? watermark, string? fontLevel, int? allowFontChange);
