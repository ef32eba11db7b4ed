using System.Text.Json;
using System.Text.Json.Serialization;
using Fernwartung.Core;

namespace Fernwartung.SupportApp;

/// <summary>
/// Appends one JSON line per event to a log file under LocalApplicationData. Callers on the capture
/// thread and the UI thread share the lock, so lines are never interleaved.
/// </summary>
internal sealed class TechnicalEventLog
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _sync = new();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "welrira-fernsupport",
        "technical-events.jsonl");

    public void Write(string eventName, Guid? sessionId = null, SessionState? state = null, int? frame = null,
        int? width = null, int? height = null, int? payloadSize = null, double? captureMilliseconds = null,
        string? detail = null)
    {
        var line = JsonSerializer.Serialize(new LogEntry(DateTimeOffset.UtcNow, eventName, sessionId, state, frame,
            width, height, payloadSize, captureMilliseconds, detail), SerializerOptions);
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // The log is diagnostic only; a locked or full disk must not stop the session.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private sealed record LogEntry(DateTimeOffset Time, string EventName, Guid? SessionId, SessionState? State,
        int? Frame, int? Width, int? Height, int? PayloadSize, double? CaptureMilliseconds, string? Detail);
}
