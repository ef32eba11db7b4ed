/*
 * Drives SessionService through its public calls, checking the states each call reaches, the error
 * codes it reports and whether it returns false or throws. Each test builds its own service, so no
 * state is shared between tests. The whole-session test records snapshots from StateChanged to
 * check the order of states: create, claim by code, customer answer, connecting, active, end.
 * Expiry is tested by injecting ManualTime as the TimeProvider and moving its clock by hand. The
 * signal tests cover delivery to the other role, paging by sequence number, kind checks and the
 * size and count limits.
 */
using System.Text;
using System.Text.Json;
using Fernwartung.Core;
using Xunit;

namespace Fernwartung.Tests;

public sealed class SessionServiceTests
{
    /// <summary>
    /// Small valid JSON object used as a signal payload wherever its content does not matter.
    /// </summary>
    private static readonly JsonElement Payload = JsonDocument.Parse("""{"sdp":"v=0"}""").RootElement;

    [Fact]
    public void WholeSession_RunsFromCreatedToEndedInOrder()
    {
        var sessions = new SessionService();
        var snapshots = new List<SessionSnapshot>();
        // The handler is attached before CreateSession so that the Created snapshot is recorded
        // too.
        sessions.StateChanged += (_, snapshot) => snapshots.Add(snapshot);

        var handle = sessions.CreateSession();
        // Splits the code into groups of four joined by spaces, so "123456789012" becomes "1234
        // 5678 9012"; the claim succeeding shows that Claim accepts the grouped form.
        var grouped = string.Join(' ', handle.Code.Chunk(4).Select(group => new string(group)));
        var claim = sessions.Claim(grouped, "Techniker Meier");
        Assert.True(claim.Success);
        Assert.True(sessions.RespondToClaim(handle.CustomerToken, accept: true));
        Assert.True(sessions.MarkConnecting(handle.CustomerToken));
        Assert.True(sessions.MarkActive(handle.CustomerToken));
        Assert.True(sessions.End(claim.TechnicianToken!));

        Assert.Equal([SessionState.Created, SessionState.Claimed, SessionState.Accepted, SessionState.Connecting,
            SessionState.Active, SessionState.Ended], snapshots.Select(snapshot => snapshot.State));
        Assert.Equal("Techniker Meier", snapshots[^1].TechnicianLabel);
        Assert.NotNull(snapshots[^1].StartedAt);
        Assert.NotNull(snapshots[^1].EndedAt);
    }

    [Fact]
    public void Claim_RefusesWrongCodeSecondClaimAndMissingSession()
    {
        var sessions = new SessionService();
        // With no session created yet, Claim reports no-session before it ever looks at the code.
        Assert.Equal("no-session", sessions.Claim("123456789012", "").ErrorCode);

        var handle = sessions.CreateSession();
        // Replaces only the last character, switching it between 0 and 1, so the result always
        // differs from the real code.
        var wrong = handle.Code[..11] + (handle.Code[11] == '0' ? '1' : '0');
        Assert.Equal("invalid-code", sessions.Claim(wrong, "").ErrorCode);
        // An 11-character prefix of the real code is also refused, so a partial match does not
        // count.
        Assert.Equal("invalid-code", sessions.Claim(handle.Code[..11], "").ErrorCode);
        Assert.True(sessions.Claim(handle.Code, "").Success);
        var second = sessions.Claim(handle.Code, "");
        Assert.False(second.Success);
        Assert.Equal("already-used", second.ErrorCode);
        Assert.Null(second.TechnicianToken);
    }

    [Fact]
    public void Reject_EndsTheSessionAndAllowsANewOne()
    {
        var sessions = new SessionService();
        var handle = sessions.CreateSession();
        // A second session cannot be created while one is open; after the rejection below, a new
        // one is allowed and gets a different id.
        Assert.Throws<InvalidOperationException>(() => sessions.CreateSession());
        var claim = sessions.Claim(handle.Code, "");
        // Only the customer answers the claim.
        Assert.False(sessions.RespondToClaim(claim.TechnicianToken!, accept: true));
        Assert.True(sessions.RespondToClaim(handle.CustomerToken, accept: false));

        Assert.Equal(SessionState.Rejected, sessions.CurrentSnapshot()!.State);
        // Once rejected, later transitions and End return false instead of throwing.
        Assert.False(sessions.MarkConnecting(handle.CustomerToken));
        Assert.False(sessions.End(handle.CustomerToken));
        Assert.NotEqual(handle.SessionId, sessions.CreateSession().SessionId);
    }

    [Fact]
    public void Expiry_OnlyAnUnclaimedSessionExpires()
    {
        var time = new ManualTime();
        var sessions = new SessionService(time);
        var handle = sessions.CreateSession();
        // Moving the clock forward by exactly DefaultLifetime is enough for the session to expire.
        time.Now += SessionService.DefaultLifetime;
        var claim = sessions.Claim(handle.Code, "");
        Assert.Equal("expired", claim.ErrorCode);
        // The customer token still authenticates after expiry, so the customer can see the Expired
        // state.
        Assert.Equal(SessionState.Expired, sessions.Authenticate(handle.CustomerToken)!.Snapshot.State);

        var next = sessions.CreateSession();
        Assert.True(sessions.Claim(next.Code, "").Success);
        // An hour later the session is still Claimed, so expiry applies only before a claim.
        time.Now += TimeSpan.FromHours(1);
        Assert.Equal(SessionState.Claimed, sessions.CurrentSnapshot()!.State);
    }

    [Fact]
    public void Fail_IsTheCustomersAndCleansItsText()
    {
        var sessions = new SessionService();
        var handle = sessions.CreateSession();
        var claim = sessions.Claim(handle.Code, "");
        // A technician token and an unknown token both get false here; nothing is thrown.
        Assert.False(sessions.Fail(claim.TechnicianToken!, "x", "y"));
        Assert.False(sessions.Fail("not-a-token", "x", "y"));

        // The blank code becomes connection-failed and the newline is removed. "Zeile 1Zeile 2"
        // has 14 characters, plus 300 x makes 314, which is cut to 240.
        Assert.True(sessions.Fail(handle.CustomerToken, " ", "Zeile 1\nZeile 2" + new string('x', 300)));
        var snapshot = sessions.CurrentSnapshot()!;
        Assert.Equal(SessionState.Failed, snapshot.State);
        Assert.Equal("connection-failed", snapshot.ErrorCode);
        Assert.StartsWith("Zeile 1Zeile 2", snapshot.ErrorMessage);
        Assert.Equal(240, snapshot.ErrorMessage!.Length);
        // A session that has already failed cannot fail again.
        Assert.False(sessions.Fail(handle.CustomerToken, "x", "y"));
    }

    [Fact]
    public void Signals_GoToTheOtherRoleOnlyAndArePaged()
    {
        var (sessions, customer, technician) = AcceptedSession();
        var offer = sessions.AddSignal(customer, "Offer", Payload);
        var ice = sessions.AddSignal(customer, "ice", Payload);
        var answer = sessions.AddSignal(technician, "answer", Payload);

        Assert.Empty(sessions.ReadSignals(customer, 0).Where(message => message.Sender == SessionRole.Customer));
        Assert.Equal([answer], sessions.ReadSignals(customer, 0).Select(message => message.Sequence));
        Assert.Equal([offer, ice], sessions.ReadSignals(technician, 0).Select(message => message.Sequence));
        // The kind was sent as "Offer" and is stored in lower case.
        Assert.Equal("offer", sessions.ReadSignals(technician, 0)[0].Kind);
        // The cursor is exclusive: passing offer's sequence number returns only the later ice
        // message.
        Assert.Equal([ice], sessions.ReadSignals(technician, offer).Select(message => message.Sequence));
        // Reading signals with an unknown token throws, unlike Fail, which returns false.
        Assert.Throws<UnauthorizedAccessException>(() => sessions.ReadSignals("unknown", 0));
    }

    [Fact]
    public void Signals_AreRefusedOutsideTheirRules()
    {
        var sessions = new SessionService();
        var handle = sessions.CreateSession();
        sessions.Claim(handle.Code, "");
        // Signals are refused with InvalidOperationException while the session is only Claimed.
        Assert.Throws<InvalidOperationException>(() => sessions.AddSignal(handle.CustomerToken, "offer", Payload));

        var (accepted, customer, _) = AcceptedSession();
        Assert.Throws<ArgumentException>(() => accepted.AddSignal(customer, "bye", Payload));
        // 65536 characters plus two JSON quotes is 65538 bytes, just over the limit.
        var large = JsonDocument.Parse(JsonSerializer.Serialize(new string('a', 64 * 1024))).RootElement;
        Assert.Throws<ArgumentException>(() => accepted.AddSignal(customer, "ice", large));
        // 65534 characters plus two quotes is exactly 65536 bytes, and this payload is accepted,
        // so the limit is inclusive.
        var fits = JsonDocument.Parse(JsonSerializer.Serialize(new string('a', 64 * 1024 - 2))).RootElement;
        Assert.Equal(64 * 1024, Encoding.UTF8.GetByteCount(fits.GetRawText()));
        accepted.AddSignal(customer, "ice", fits);
        // Together with the fits message this loop sends 256 signals from the customer, and the
        // 257th is refused.
        for (var count = 1; count < 256; count++)
        {
            accepted.AddSignal(customer, "ice", Payload);
        }
        Assert.Throws<InvalidOperationException>(() => accepted.AddSignal(customer, "ice", Payload));
    }

    /// <summary>
    /// Returns a service whose session the customer has already accepted, plus the tokens of both
    /// roles.
    /// </summary>
    private static (SessionService Sessions, string Customer, string Technician) AcceptedSession()
    {
        var sessions = new SessionService();
        var handle = sessions.CreateSession();
        var claim = sessions.Claim(handle.Code, "");
        sessions.RespondToClaim(handle.CustomerToken, accept: true);
        return (sessions, handle.CustomerToken, claim.TechnicianToken!);
    }

    /// <summary>
    /// Test clock that moves only when a test sets Now.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
