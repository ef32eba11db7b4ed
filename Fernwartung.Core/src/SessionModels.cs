namespace Fernwartung.Core;

public sealed record SessionHandle(
    Guid SessionId,
    string Code,
    string CustomerToken,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Error code is set on failure; session id, token and state default to null.
/// </summary>
public sealed record ClaimResult(
    bool Success,
    string? ErrorCode,
    Guid? SessionId = null,
    string? TechnicianToken = null,
    SessionState? State = null);
