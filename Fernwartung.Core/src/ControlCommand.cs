using System.Text.Json;

namespace Fernwartung.Core;

public abstract record ControlCommand;
public sealed record MouseMoveCommand(double X, double Y) : ControlCommand;
public sealed record MouseButtonCommand(string Button, bool IsDown) : ControlCommand;
public sealed record MouseWheelCommand(int DeltaY) : ControlCommand;
public sealed record KeyCommand(string Code, bool IsDown, bool Repeat) : ControlCommand;
public sealed record ReleaseAllCommand : ControlCommand;

public static class ControlProtocol
{
    public const int MaximumMessageCharacters = 2048;
    private static readonly HashSet<string> MouseButtons = new(StringComparer.Ordinal)
    {
        "left",
        "right",
        "middle"
    };

    public static bool TryParse(string json, out ControlCommand? command)
    {
        command = null;
        // Empty, whitespace-only or longer than 2048 characters is rejected before any JSON
        // parsing, which bounds the parser's work per message.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumMessageCharacters) return false;

        try
        {
            // Depth 4 rejects deeply nested payloads, and comments or trailing commas make the
            // parse fail rather than be tolerated.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 4,
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false
            });

            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // Any unknown type, or a known type whose fields fail validation, yields null, so the
            // method returns false.
            command = typeElement.GetString() switch
            {
                "mouseMove" => ParseMouseMove(root),
                "mouseButton" => ParseMouseButton(root),
                "wheel" => ParseWheel(root),
                "key" => ParseKey(root),
                "releaseAll" => new ReleaseAllCommand(),
                _ => null
            };
            return command is not null;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static ControlCommand? ParseMouseMove(JsonElement root)
    {
        // Coordinates must be finite and within 0 to 1 inclusive, so NaN, infinity and 1.5 are all
        // rejected.
        if (!TryReadFiniteDouble(root, "x", out var x) ||
            !TryReadFiniteDouble(root, "y", out var y) ||
            x is < 0 or > 1 ||
            y is < 0 or > 1)
        {
            return null;
        }
        return new MouseMoveCommand(x, y);
    }

    private static ControlCommand? ParseMouseButton(JsonElement root)
    {
        if (!root.TryGetProperty("button", out var buttonElement) ||
            buttonElement.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("action", out var actionElement) ||
            actionElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var button = buttonElement.GetString();
        var action = actionElement.GetString();
        // Button names are matched ordinally, so "Left" is refused; action must be exactly "down"
        // or "up".
        if (button is null || !MouseButtons.Contains(button) || action is not ("down" or "up"))
            return null;
        return new MouseButtonCommand(button, action == "down");
    }

    private static ControlCommand? ParseWheel(JsonElement root)
    {
        // A non-integer such as 3.5 or a number outside Int32 fails TryGetInt32; accepted values
        // range from -1200 to 1200.
        if (!root.TryGetProperty("deltaY", out var deltaElement) ||
            !deltaElement.TryGetInt32(out var deltaY) ||
            deltaY is < -1200 or > 1200)
        {
            return null;
        }
        return new MouseWheelCommand(deltaY);
    }

    private static ControlCommand? ParseKey(JsonElement root)
    {
        if (!root.TryGetProperty("code", out var codeElement) ||
            codeElement.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("action", out var actionElement) ||
            actionElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var key = codeElement.GetString();
        var action = actionElement.GetString();
        // Codes longer than 32 characters or whitespace-only are refused.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 32 || action is not ("down" or "up"))
            return null;
        // Repeat is true only for a JSON true literal; absent, false, or "true" as a string all
        // give false.
        var repeat = root.TryGetProperty("repeat", out var repeatElement) &&
                     repeatElement.ValueKind == JsonValueKind.True;
        return new KeyCommand(key, action == "down", repeat);
    }

    private static bool TryReadFiniteDouble(JsonElement root, string name, out double value)
    {
        value = 0;
        return root.TryGetProperty(name, out var element) &&
               element.TryGetDouble(out value) &&
               double.IsFinite(value);
    }
}
