/*
 * Runs at most one remote-support session at a time, with every read and change of it made under
 * one lock. CreateSession hands out a 12-digit code and a customer token but keeps only their
 * hashes. A technician claims the session with the code and receives its own token. The customer
 * then moves it from Claimed through Accepted and Connecting to Active, and either side can end
 * it. While it is Accepted, Connecting or Active, the two roles pass offer, answer and ice
 * messages to each other, polled by sequence number. Expiry is checked lazily, and StateChanged
 * fires with a snapshot only after the lock is released.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Fernwartung.Core;

public sealed class SessionService
{
    /// <summary>
    /// Used when CreateSession gets no lifetime; it limits only the Created state, since
    /// ExpireIfNecessaryUnsafe ignores every other state.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Claim rejects any code whose normalized length differs from this, even before comparing
    /// hashes.
    /// </summary>
    public const int CodeLength = 12;

    /// <summary>
    /// Ten symbols over 12 positions give 10^12 possible codes.
    /// </summary>
    private const string Alphabet = "0123456789";
    /// <summary>
    /// Measured on the UTF-8 byte count of the payload's raw JSON text, so the limit is 65536
    /// bytes.
    /// </summary>
    private const int MaxSignalPayloadBytes = 64 * 1024;
    /// <summary>
    /// Counts every buffered message of the session in both directions; the list is emptied only by
    /// End, Fail or expiry.
    /// </summary>
    private const int MaxSignalMessages = 256;

    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    /// <summary>
    /// The key is random per instance, so stored code hashes can only be checked by the instance
    /// that made them.
    /// </summary>
    private readonly byte[] _codeHmacKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Holds the single current session; CreateSession replaces it only once it has reached a
    /// terminal state.
    /// </summary>
    private SessionRecord? _session;
    /// <summary>
    /// Shared by both directions and reset by CreateSession, so the first signal of each session
    /// gets sequence 1.
    /// </summary>
    private long _nextSignalSequence;

    public SessionService(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread but without _sync held, because every raise
    /// happens after the lock block.
    /// </summary>
    public event EventHandler<SessionSnapshot>? StateChanged;

    public SessionHandle CreateSession(TimeSpan? lifetime = null)
    {
        SessionSnapshot snapshot;
        SessionHandle handle;

        lock (_sync)
        {
            // A new session is refused while the previous one is still in any non-terminal state,
            // including an unexpired Created one.
            if (_session is not null && !_session.State.IsTerminal())
            {
                throw new InvalidOperationException("Es ist bereits eine Sitzung offen.");
            }

            var now = _timeProvider.GetUtcNow();
            // The plain code and the token leave only through the returned handle; the record
            // stores only their hashes.
            var code = GenerateCode();
            var customerToken = GenerateToken();
            var record = new SessionRecord
            {
                SessionId = Guid.NewGuid(),
                CodeHash = ComputeCodeHash(code),
                CustomerTokenHash = HashToken(customerToken),
                CreatedAt = now,
                ExpiresAt = now + (lifetime ?? DefaultLifetime),
                State = SessionState.Created
            };

            _session = record;
            _nextSignalSequence = 0;
            handle = new SessionHandle(record.SessionId, code, customerToken, record.CreatedAt, record.ExpiresAt);
            snapshot = SnapshotUnsafe(record);
        }

        RaiseStateChanged(snapshot);
        return handle;
    }

    public ClaimResult Claim(string code, string technicianLabel)
    {
        SessionSnapshot? snapshot = null;
        ClaimResult result;
        lock (_sync)
        {
            if (_session is null)
            {
                return new ClaimResult(false, "no-session");
            }

            var previousState = _session.State;
            // Expiry is lazy, so a Created session past ExpiresAt turns Expired only when a call
            // such as this one checks it.
            ExpireIfNecessaryUnsafe(_session);
            if (_session.State == SessionState.Expired)
            {
                // Of the refusals only the expired one emits an event, and only when this call
                // expired the session.
                snapshot = previousState != SessionState.Expired ? SnapshotUnsafe(_session) : null;
                result = new ClaimResult(false, "expired");
            }
            else if (_session.State != SessionState.Created)
            {
                // Any state other than Created or Expired means the code was already used, so each
                // code can succeed once.
                result = new ClaimResult(false, "already-used");
            }
            else
            {
                var normalized = NormalizeCode(code);
                var candidate = ComputeCodeHash(normalized);
                // Hyphens and whitespace are dropped first, so "1234-5678 9012" becomes
                // "123456789012", which has 12 characters and is then compared in constant time.
                if (normalized.Length != CodeLength ||
                    !CryptographicOperations.FixedTimeEquals(candidate, _session.CodeHash))
                {
                    // A wrong code leaves the state unchanged, so further attempts stay possible
                    // until expiry.
                    result = new ClaimResult(false, "invalid-code");
                }
                else
                {
                    var technicianToken = GenerateToken();
                    // Only the hash of the new technician token is kept; from here
                    // TryAuthenticateUnsafe can match it.
                    _session.TechnicianTokenHash = HashToken(technicianToken);
                    _session.TechnicianLabel = NormalizeTechnicianLabel(technicianLabel);
                    _session.State = SessionState.Claimed;
                    snapshot = SnapshotUnsafe(_session);

                    result = new ClaimResult(true, string.Empty, _session.SessionId, technicianToken, _session.State);
                }
            }
        }

        RaiseStateChanged(snapshot);
        return result;
    }

    /// <summary>
    /// The customer decides once, from Claimed only; a refusal leads to Rejected, which is
    /// terminal.
    /// </summary>
    public bool RespondToClaim(string customerToken, bool accept)
    {
        return Transition(customerToken, SessionRole.Customer,
            SessionState.Claimed, accept ? SessionState.Accepted : SessionState.Rejected);
    }

    public bool MarkConnecting(string customerToken)
    {
        return Transition(customerToken, SessionRole.Customer,
            SessionState.Accepted, SessionState.Connecting);
    }

    public bool MarkActive(string customerToken)
    {
        return Transition(customerToken, SessionRole.Customer,
            SessionState.Connecting, SessionState.Active, setStartedAt: true);
    }

    /// <summary>
    /// Accepts either role's token and any non-terminal state, and it drops the buffered signals.
    /// </summary>
    public bool End(string token)
    {
        SessionSnapshot? snapshot = null;
        lock (_sync)
        {
            if (!TryAuthenticateUnsafe(token, out _, out var session) || session.State.IsTerminal())
            {
                return false;
            }

            session.State = SessionState.Ended;
            session.EndedAt = _timeProvider.GetUtcNow();
            session.Signals.Clear();
            snapshot = SnapshotUnsafe(session);
        }

        RaiseStateChanged(snapshot);
        return true;
    }

    /// <summary>
    /// Only the customer may fail a session; a blank code becomes "connection-failed" and a blank
    /// message becomes null.
    /// </summary>
    public bool Fail(string customerToken, string errorCode, string errorMessage)
    {
        SessionSnapshot? snapshot = null;
        lock (_sync)
        {
            if (!TryAuthenticateUnsafe(customerToken, out var role, out var session)
                || role != SessionRole.Customer || session.State.IsTerminal())
            {
                return false;
            }

            session.State = SessionState.Failed;
            session.ErrorCode = SanitizeError(errorCode, 64, "connection-failed");
            session.ErrorMessage = SanitizeError(errorMessage, 240, null);
            session.EndedAt = _timeProvider.GetUtcNow();
            session.Signals.Clear();
            snapshot = SnapshotUnsafe(session);
        }

        RaiseStateChanged(snapshot);
        return true;
    }

    public AuthenticatedSession? Authenticate(string token)
    {
        SessionSnapshot? expiredSnapshot = null;
        AuthenticatedSession? authenticated;
        lock (_sync)
        {
            // Returns before the expiry check, so a blank token never causes a session to expire.
            if (_session is null || string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            var previousState = _session.State;
            ExpireIfNecessaryUnsafe(_session);
            if (_session.State != previousState)
            {
                expiredSnapshot = SnapshotUnsafe(_session);
            }

            // Authentication does not look at the state, so the tokens still match after the
            // session is terminal, and the snapshot then shows that state.
            authenticated = TryAuthenticateUnsafe(token, out var role, out var session)
                ? new AuthenticatedSession(role, SnapshotUnsafe(session))
                : null;
        }

        RaiseStateChanged(expiredSnapshot);
        return authenticated;
    }

    public long AddSignal(string token, string kind, JsonElement payload)
    {
        lock (_sync)
        {
            if (!TryAuthenticateUnsafe(token, out var role, out var session))
            {
                throw new UnauthorizedAccessException();
            }

            // Claimed is excluded, so no signal flows until the customer has accepted.
            if (session.State is not (SessionState.Active or SessionState.Accepted or SessionState.Connecting))
            {
                throw new InvalidOperationException("Signaling ist in diesem Zustand nicht erlaubt.");
            }

            // " Offer " becomes "offer"; only the three listed kinds pass.
            var normalizedKind = kind.Trim().ToLowerInvariant();
            if (normalizedKind is not ("offer" or "answer" or "ice"))
            {
                throw new ArgumentException("Unbekannter Signaling-Typ.", nameof(kind));
            }

            var serialized = payload.GetRawText();
            if (Encoding.UTF8.GetByteCount(serialized) > MaxSignalPayloadBytes)
            {
                throw new ArgumentException("Signaling-Nachricht ist zu gross.", nameof(payload));
            }

            if (session.Signals.Count >= MaxSignalMessages)
            {
                throw new InvalidOperationException("Zu viele Signaling-Nachrichten.");
            }

            // The sequence runs across both directions, so a reader sees gaps in its own stream
            // and should pass the highest sequence it has seen.
            var sequence = ++_nextSignalSequence;
            session.Signals.Add(new SignalMessage(
                sequence,
                role,
                role == SessionRole.Customer ? SessionRole.Technician : SessionRole.Customer,
                normalizedKind,
                payload.Clone(),
                _timeProvider.GetUtcNow()));
            return sequence;
        }
    }

    /// <summary>
    /// Messages are never removed on read, so repeating the same afterSequence returns them again;
    /// the state is not checked, so after a terminal state the cleared list gives an empty result.
    /// </summary>
    public IReadOnlyList<SignalMessage> ReadSignals(string token, long afterSequence)
    {
        lock (_sync)
        {
            if (!TryAuthenticateUnsafe(token, out var role, out var session))
            {
                throw new UnauthorizedAccessException();
            }

            return session.Signals
                .Where(message => message.Recipient == role && message.Sequence > afterSequence)
                .OrderBy(message => message.Sequence)
                .ToArray();
        }
    }

    public SessionSnapshot? CurrentSnapshot()
    {
        SessionSnapshot? expiredSnapshot = null;
        SessionSnapshot? snapshot;
        lock (_sync)
        {
            if (_session is null)
            {
                return null;
            }

            // Any change here can only be Created to Expired.
            var previousState = _session.State;
            // Only the Created state can change here, and only to Expired.
            ExpireIfNecessaryUnsafe(_session);
            snapshot = SnapshotUnsafe(_session);
            if (previousState != _session.State)
            {
                expiredSnapshot = snapshot;
            }
        }

        RaiseStateChanged(expiredSnapshot);
        return snapshot;
    }

    /// <summary>
    /// Shared by the customer's step methods: it succeeds only when the token's role and the
    /// current state both match, and sets StartedAt only on the move to Active.
    /// </summary>
    private bool Transition(string token, SessionRole requiredRole, SessionState expected,
        SessionState target, bool setStartedAt = false)
    {
        SessionSnapshot? snapshot = null;
        lock (_sync)
        {
            if (!TryAuthenticateUnsafe(token, out var role, out var session)
                || role != requiredRole || session.State != expected)
            {
                return false;
            }

            session.State = target;
            if (setStartedAt)
            {
                session.StartedAt = _timeProvider.GetUtcNow();
            }

            snapshot = SnapshotUnsafe(session);
        }

        RaiseStateChanged(snapshot);
        return true;
    }

    /// <summary>
    /// The caller must hold _sync; session is assigned before the null check only to satisfy the
    /// out parameter and is meaningful only when this returns true.
    /// </summary>
    private bool TryAuthenticateUnsafe(string token, out SessionRole role,
        out SessionRecord session)
    {
        role = SessionRole.Customer;
        session = _session!;
        if (_session is null || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        byte[] candidate;
        try
        {
            // Text that is not Base64 throws FormatException in HashToken, and that counts as a
            // failed match rather than an error.
            candidate = HashToken(token);
        }
        catch (FormatException)
        {
            return false;
        }

        if (CryptographicOperations.FixedTimeEquals(candidate, _session.CustomerTokenHash))
        {
            role = SessionRole.Customer;
            session = _session;
            return true;
        }

        // The technician hash stays null until a successful Claim, so before that only the
        // customer token can match.
        if (_session.TechnicianTokenHash is not null
            && CryptographicOperations.FixedTimeEquals(candidate, _session.TechnicianTokenHash))
        {
            role = SessionRole.Technician;
            session = _session;
            return true;
        }

        return false;
    }

    private void ExpireIfNecessaryUnsafe(SessionRecord session)
    {
        // Only Created sessions expire; a claimed session keeps running past ExpiresAt.
        if (session.State == SessionState.Created && _timeProvider.GetUtcNow() >= session.ExpiresAt)
        {
            session.State = SessionState.Expired;
            session.EndedAt = _timeProvider.GetUtcNow();
            session.Signals.Clear();
        }
    }

    private byte[] ComputeCodeHash(string code)
    {
        // Keyed with _codeHmacKey, so a stored hash cannot be checked against candidate codes
        // without that key.
        return HMACSHA256.HashData(_codeHmacKey, Encoding.UTF8.GetBytes(code));
    }

    private static byte[] HashToken(string token)
    {
        // URL-safe Base64 without padding.
        var base64 = token.Replace('-', '+').Replace('_', '/') + Padding(token);
        return SHA256.HashData(Convert.FromBase64String(base64));
    }

    /// <summary>
    /// 32 bytes give 44 Base64 characters with one '=', and the trimmed 43 characters give
    /// remainder 3, so one '=' is added; remainder 1 adds nothing, and decoding then throws
    /// FormatException.
    /// </summary>
    private static string Padding(string token) => (token.Length % 4) switch
    {
        2 => "==",
        3 => "=",
        _ => string.Empty
    };

    private static string GenerateCode()
    {
        Span<char> output = stackalloc char[CodeLength];
        for (var index = 0; index < output.Length; index++)
        {
            // GetInt32 picks each digit uniformly from the cryptographic generator.
            output[index] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return new string(output);
    }

    private static string GenerateToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        // Produces URL-safe Base64 without padding, the form HashToken expects.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string NormalizeCode(string code)
    {
        return new string((code ?? string.Empty)
            .ToUpperInvariant()
            .Where(character => !char.IsWhiteSpace(character) && character != '-')
            .ToArray());
    }

    private static string NormalizeTechnicianLabel(string? label)
    {
        // A blank label falls back to a fixed default; longer labels are cut to 80 characters.
        var normalized = string.IsNullOrWhiteSpace(label) ? "Lokaler Techniker" : label.Trim();
        return normalized.Length > 80 ? normalized[..80] : normalized;
    }

    private static string? SanitizeError(string? value, int maximumLength, string? fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Control characters are removed after the trim, so a value made only of control
        // characters gives an empty string, not the fallback.
        var clean = new string(value.Trim().Where(character => !char.IsControl(character)).ToArray());
        return clean.Length <= maximumLength ? clean : clean[..maximumLength];
    }

    /// <summary>
    /// Copies the visible fields into an immutable snapshot; the caller must hold _sync while the
    /// record is read.
    /// </summary>
    private static SessionSnapshot SnapshotUnsafe(SessionRecord session) => new(
        session.SessionId,
        session.State,
        session.CreatedAt,
        session.ExpiresAt,
        session.StartedAt,
        session.EndedAt,
        session.TechnicianLabel,
        session.ErrorCode,
        session.ErrorMessage);

    private void RaiseStateChanged(SessionSnapshot? snapshot)
    {
        if (snapshot is not null)
        {
            StateChanged?.Invoke(this, snapshot);
        }
    }

    /// <summary>
    /// Mutable state of the current session; every access goes through methods that hold _sync.
    /// </summary>
    private sealed class SessionRecord
    {
        public required Guid SessionId { get; init; }
        public required byte[] CodeHash { get; init; }
        public required byte[] CustomerTokenHash { get; init; }
        public byte[]? TechnicianTokenHash { get; set; }
        public required DateTimeOffset CreatedAt { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? EndedAt { get; set; }
        public required SessionState State { get; set; }
        public string? TechnicianLabel { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public List<SignalMessage> Signals { get; } = [];
    }
}

public static class SessionStateExtensions
{
    /// <summary>
    /// No method leaves these four states; only CreateSession replaces a session that has reached
    /// one of them.
    /// </summary>
    public static bool IsTerminal(this SessionState state) => state is
        SessionState.Rejected or SessionState.Ended or
        SessionState.Expired or SessionState.Failed;
}

public enum SessionRole
{
    Customer = 0,
    Technician = 1
}

public enum SessionState
{
    Created = 0,
    Claimed = 1,
    Accepted = 2,
    Connecting = 3,
    Active = 4,
    Rejected = 5,
    Ended = 6,
    Expired = 7,
    Failed = 8
}
