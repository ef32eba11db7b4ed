// Stand-in for the public mediation server: a small working replacement that keeps one session at a
// time in a SessionService. It serves create and respond for CentralServerClient and, through the
// local server's own route map, the routes that both pages call. HTTPS comes from Kestrel with the
// ASP.NET Core development certificate, e.g. --urls https://localhost:5443.
using Fernwartung.Core;
using Fernwartung.SupportApp;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors();
var app = builder.Build();
// The pages call from the app's local server origin with the Authorization header.
app.UseCors(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());

var sessions = new SessionService();
app.MapPost("/api/session/create", () =>
{
    try
    {
        var handle = sessions.CreateSession();
        return Results.Ok(new
        {
            handle.SessionId,
            handle.Code,
            handle.CustomerToken,
            expiresIn = (int)(handle.ExpiresAt - handle.CreatedAt).TotalSeconds
        });
    }
    catch (InvalidOperationException)
    {
        return Results.BadRequest(new { error = "session-open" });
    }
});
app.MapPost("/api/session/respond", (HttpContext context, RespondRequest request) =>
{
    var token = LocalSignalingServer.ReadBearerToken(context);
    return token is not null && sessions.RespondToClaim(token, request.Accept)
        ? Results.NoContent()
        : Results.BadRequest(new { error = "invalid-state" });
});
new LocalSignalingServer(sessions, port: 0).MapApi(app);
app.Run();

internal sealed record RespondRequest(bool Accept);
