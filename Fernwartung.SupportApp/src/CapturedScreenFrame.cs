namespace Fernwartung.SupportApp;

internal sealed record CapturedScreenFrame(byte[] JpegBytes, int Width, int Height, double CaptureMilliseconds);
