/*
 * Moves images between the Windows clipboard and base64 PNG text, with the PNG limited to
 * MaxImageBytes in both directions. Both directions return a SHA-256 hex fingerprint of the PNG
 * bytes, so a caller can recognise an image it wrote when reading it back.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;

namespace Fernwartung.SupportApp;

internal static class ClipboardImageTransfer
{
    internal const int MaxImageBytes = 4_194_304;
    internal static uint GetSequenceNumber() => NativeMethods.GetClipboardSequenceNumber();
    internal static bool TryReadPng(out string base64, out string fingerprint)
    {
        base64 = string.Empty;
        fingerprint = string.Empty;
        if (!System.Windows.Clipboard.ContainsImage()) return false;
        var source = System.Windows.Clipboard.GetImage();
        if (source is null) return false;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        if (stream.Length <= 0 || stream.Length > MaxImageBytes) return false;
        var bytes = stream.ToArray();
        fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        base64 = Convert.ToBase64String(bytes);
        return true;
    }
    internal static bool TryWritePng(string base64, out string fingerprint)
    {
        fingerprint = string.Empty;
        // Oversized text is rejected before decoding, since base64 of 4,194,304 bytes has at most
        // ((4,194,304 + 2) / 3) × 4 = 5,592,408 characters.
        if (base64.Length == 0 || base64.Length > ((MaxImageBytes + 2) / 3) * 4) return false;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { return false; }
        // At least 24 bytes are needed so that the reads at offsets 16 and 20 stay in range.
        if (bytes.Length == 0 || bytes.Length > MaxImageBytes || bytes.Length < 24 ||
            !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return false;
        var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
        // Dimensions from the header are checked before any pixel decoding, so a claimed huge
        // image is refused without allocating for it.
        if (width == 0 || height == 0 || width > 16_384 || height > 16_384 || (ulong)width * height > 33_177_600UL) return false;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // Decode image data only.
            var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
            if (frame is null) return false;
            frame.Freeze();
            System.Windows.Clipboard.SetImage(frame);
        }
        catch (FileFormatException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (ArgumentException) { return false; }
        // Fingerprint is set only after the clipboard took the image, and every false return
        // leaves it empty.
        fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        return true;
    }
    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern uint GetClipboardSequenceNumber();
    }
}
