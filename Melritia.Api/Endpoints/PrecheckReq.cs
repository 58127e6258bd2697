/*
 * Request body carrying the meeting id for a precheck call.
 */
namespace Melritia.Api.Endpoints;

public record PrecheckReq(int meetingId);
