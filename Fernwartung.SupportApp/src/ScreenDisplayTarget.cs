namespace Fernwartung.SupportApp;

/// <summary>One monitor in physical pixels; Left and Top are its position on the virtual desktop.</summary>
internal sealed record ScreenDisplayTarget(string Id, int Left, int Top, int Width, int Height, bool IsPrimary);
