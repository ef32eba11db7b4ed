using System.Text.Json;

namespace Fernwartung.SupportApp;

/// <summary>Reads server.json beside the executable: { "centralServer": "" }.</summary>
internal static class ServerConfiguration
{
    /// <summary>
    /// Returns null when the file is missing or the value is empty, so the app runs in LAN mode.
    /// CentralServerClient refuses an address that is not https.
    /// </summary>
    public static Uri? LoadCentralServer()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "server.json");
        if (!File.Exists(path))
        {
            return null;
        }
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var value = document.RootElement.TryGetProperty("centralServer", out var element) ? element.GetString() : null;
        return string.IsNullOrWhiteSpace(value) ? null : new Uri(value, UriKind.Absolute);
    }
}
