using Fernwartung.Core;
using Xunit;

namespace Fernwartung.Tests;

public sealed class ControlProtocolTests
{
    [Fact]
    public void TryParse_ReadsEachCommandType()
    {
        Assert.Equal(new MouseMoveCommand(0.25, 1), Parse("""{"type":"mouseMove","x":0.25,"y":1}"""));
        Assert.Equal(new MouseButtonCommand("middle", false), Parse("""{"type":"mouseButton","button":"middle","action":"up"}"""));
        Assert.Equal(new MouseWheelCommand(-1200), Parse("""{"type":"wheel","deltaY":-1200}"""));
        Assert.Equal(new KeyCommand("ShiftLeft", true, true), Parse("""{"type":"key","code":"ShiftLeft","action":"down","repeat":true}"""));
        Assert.Equal(new ReleaseAllCommand(), Parse("""{"type":"releaseAll"}"""));
        // Only the JSON literal true counts as a repeat.
        Assert.Equal(new KeyCommand("KeyA", true, false), Parse("""{"type":"key","code":"KeyA","action":"down","repeat":"true"}"""));
    }

    [Theory]
    [InlineData("""{"type":"releaseAll","a":{"b":{"c":{"d":{"e":1}}}}}""")]
    [InlineData("""{"type":"releaseAll",}""")]
    [InlineData("""{"type":"display-select","displayId":"1"}""")]
    [InlineData("""{"type":"mouseMove","x":1.5,"y":0}""")]
    [InlineData("""{"type":"mouseMove","x":-0.1,"y":0}""")]
    [InlineData("""{"type":"mouseMove","x":1e400,"y":0}""")]
    [InlineData("""{"type":"mouseButton","button":"Left","action":"down"}""")]
    [InlineData("""{"type":"mouseButton","button":"left","action":"press"}""")]
    [InlineData("""{"type":"wheel","deltaY":3.5}""")]
    [InlineData("""{"type":"wheel","deltaY":1201}""")]
    [InlineData("""{"type":"key","code":"ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567","action":"down"}""")]
    [InlineData("""{"type":"key","code":"  ","action":"down"}""")]
    [InlineData("""[{"type":"releaseAll"}]""")]
    [InlineData("")]
    public void TryParse_RefusesMessagesOutsideTheProtocol(string json)
    {
        Assert.False(ControlProtocol.TryParse(json, out var command));
        Assert.Null(command);
    }

    [Fact]
    public void TryParse_RefusesMessagesOverTheLengthLimit()
    {
        var padded = "{\"type\":\"releaseAll\",\"pad\":\"" + new string('a', ControlProtocol.MaximumMessageCharacters) + "\"}";
        Assert.False(ControlProtocol.TryParse(padded, out _));
    }

    private static ControlCommand? Parse(string json)
    {
        Assert.True(ControlProtocol.TryParse(json, out var command), json);
        return command;
    }
}
