/*
 * Immutable records hold a session's lifecycle snapshot, a sequenced signaling message sent from
 * one role to another with a JSON payload, and a role paired with its snapshot.
 */
namespace Fernwartung.Core;

public sealed record SessionSnapshot(
    Guid SessionId,
    SessionState State,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    string? TechnicianLabel,
    string? ErrorCode,
    string? ErrorMessage);

public sealed record SignalMessage(
    long Sequence,
    SessionRole Sender,
    SessionRole Recipient,
    string Kind,
    System.Text.Json.JsonElement Payload,
    DateTimeOffset CreatedAt);

public sealed record AuthenticatedSession(
    SessionRole Role,
    SessionSnapshot Snapshot);
